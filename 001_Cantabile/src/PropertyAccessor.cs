using System.Reflection;

internal sealed partial class PropertyAccessor
{
	/// <summary>
	/// Binds the accessor to a field or property; a property without a setter gets no Setter.
	/// </summary>
	public void SetMember(MemberInfo member)
	{
		this.member = member;
		var field = member as FieldInfo;
		if (field != null)
		{
			Getter = field.GetValue;
			Setter = field.SetValue;
			return;
		}

		var property = (PropertyInfo)member;
		Getter = property.CanRead ? GetPropertyValue : null;
		Setter = property.CanWrite ? SetPropertyValue : null;
	}
}
