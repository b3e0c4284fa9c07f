namespace GuiKit
{
	/// <summary>
	/// Something that can fill a rectangle: a colour (<see cref="IColor"/>) or an
	/// <see cref="IDeviceContextDrawable"/>.
	/// </summary>
	public interface IDrawable
	{
	}
}
