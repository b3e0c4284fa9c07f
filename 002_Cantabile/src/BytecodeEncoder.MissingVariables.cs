using System;

internal sealed partial class BytecodeEncoder
{
	/// <summary>
	/// Called by a pattern for a variable it does not know: when the resolver has a value for the
	/// name, the variable is added in the next free slot from firstSlot on, holding that value.
	/// </summary>
	private static void ResolveMissingVariable( BitPatternMatcher matcher, byte firstSlot, MemberAccessorBase resolver, string name )
	{
		object value;
		if( resolver == null || !resolver.TryGetMember( name, out value ) )
		{
			return;
		}

		byte slot = ( byte )( firstSlot + matcher.GetVariableCount() );
		matcher.outputBits[ slot ] = ( uint )Convert.ChangeType( value, typeof( uint ) );
		matcher.AddVariable( name, slot );
	}
}
