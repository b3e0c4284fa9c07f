/// <summary>
/// Load result of a hosted plug-in session (native argument 25); 0 is success.
/// </summary>
public enum ResultCode
{
    Success = 0,
}
