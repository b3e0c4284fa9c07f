/*
 * Parses a text description into value tokens once, then turns them into bytes on each Encode.
 * Whitespace, semicolons and commas between tokens are skipped, and each token may hold
 * declarations. Encode evaluates the tokens in order against a fresh variable scope. A result that
 * is a VariableReference assigns a variable in that scope, so later tokens can read it, and
 * produces no bytes. Every other result goes through AppendValue, which flattens scalars, byte
 * sequences, strings, pattern text and nested collections into one byte list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

internal sealed partial class BytecodeEncoder
{
	//~ Constructors .........................................................

	/// <summary>
	/// All purpose constructor
	/// </summary>
	public BytecodeEncoder( string ObjectDescription )
	{
		int i = 0;
		while( i < ObjectDescription.Length )
		{
			if( Char.IsWhiteSpace( ObjectDescription[ i ] ) || ( ObjectDescription[ i ] == ';' ) || ( ObjectDescription[ i ] == ',' ) )
			{
				++i;
				continue;
			}

			ValueToken node = new ValueToken( null );
			node.SetAllowDeclarations( true );
			// Parse is passed i by reference and the loop continues from wherever it leaves i.
			node.Parse( ObjectDescription, ref i );

			mInput.Add( node );
		}
	}

	public byte[] Encode( MemberAccessorBase ProjManager )
	{
		// A new scope on every call, so variables assigned during one Encode are not seen by the
		// next. ProjManager is registered as a child under a resource-defined name.
		mSlave = new VariableScope();
		mSlave.AddChild( ResourceStrings.byg( -1339221929 ), ProjManager, true );

		List<byte> Result = new List<byte>();

		VariableReference val;
		object evalVal;
		foreach( ValueToken eval in mInput )
		{
			evalVal = eval.Evaluate( mSlave );
			val = evalVal as VariableReference;
			if( val != null )
			{
				mSlave.SetValue( val.GetName(), val.GetValue() );
			}
			else
			{
				AppendValue( Result, evalVal, mSlave );
			}
		}

		return Result.ToArray();
	}

	public static void AppendValue( List<byte> list, object target, MemberAccessorBase resolver )
	{
		if( target == null )
		{
			return;
		}

		// Char and every numeric kind become a single byte through Convert.ChangeType, so a value
		// outside 0 to 255, such as 300, throws OverflowException, and a char 'A' adds 65.
		switch( Type.GetTypeCode( target.GetType() ) )
		{
			case TypeCode.Boolean:	list.Add( ( byte )( ( ( bool )target ) ? 1 : 0 ) ); break;
			case TypeCode.Char:
			case TypeCode.Byte:
			case TypeCode.Int16:
			case TypeCode.UInt16:
			case TypeCode.Int32:
			case TypeCode.UInt32:
			case TypeCode.Int64:
			case TypeCode.UInt64:
			case TypeCode.Single:
			case TypeCode.Double:
				list.Add( ( byte )Convert.ChangeType( target, typeof( byte ) ) ); break;
		}

		// Byte sequences are copied as they are and end the method before the general IEnumerable
		// branch can walk them item by item.
		IEnumerable<byte> bytes = target as IEnumerable<byte>;
		if( bytes != null )
		{
			list.AddRange( bytes ); return;
		}

		string s = target as string;
		if( s != null )
		{
			// Strings end here as ASCII bytes, so their chars are never reached by the IEnumerable
			// branch below.
			list.AddRange( Encoding.ASCII.GetBytes( s ) ); return;
		}

		TextLiteral bits = target as TextLiteral;
		if( bits != null )
		{
			// The callback captures width and resolver and hands each unresolved name, with the
			// matcher, to ResolveMissingVariable.
			byte width = 1;
			BitPatternMatcher textSlave = new BitPatternMatcher();
			textSlave.outputBits = new uint[ 256 ];
			textSlave.MissingVariableCallback = delegate( string txt ) { ResolveMissingVariable( textSlave, width, resolver, txt ); };
			textSlave.SetPattern( bits.GetText() );

			if( textSlave.GetError() != null )
			{
				// A pattern error becomes an InvalidOperationException whose message is formatted
				// with the matcher's error text.
				throw new InvalidOperationException( String.Format( ResourceStrings.byg( -1339221946 ), textSlave.GetError() ) );
			}

			list.AddRange( textSlave.ExtractValues() );
		}

		IEnumerable enumer = target as IEnumerable;
		if( enumer != null )
		{
			foreach( object item in enumer )
			{
				AppendValue( list, item, resolver );
			}
		}
	}

	//~ Fields ...............................................................

	private VariableScope mSlave;
	private List<ValueToken> mInput = new List<ValueToken>();
}
