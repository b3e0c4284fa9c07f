/// <summary>
/// Message data of the remote-control server, written as a JSON object:
/// a set-list song.
/// </summary>
internal sealed class Quadruple<T0, T1, T2, T3>
{
    public Quadruple(T0 kind, T1 name, T2 color, T3 program)
    {
        Kind = kind;
        Name = name;
        Color = color;
        Program = program;
    }

    public T0 Kind { get; }
    public T1 Name { get; }
    public T2 Color { get; }
    public T3 Program { get; }
}
