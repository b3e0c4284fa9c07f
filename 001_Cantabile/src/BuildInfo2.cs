/// <summary>
/// Message data of the remote-control server, written as a JSON object:
/// the program, its build and whether the engine runs.
/// </summary>
internal sealed class BuildInfo2<T0, T1, T2, T3, T4, T5, T6>
{
    public BuildInfo2(T0 name, T1 kind, T2 version, T3 copyright, T4 edition, T5 build, T6 active)
    {
        Name = name;
        Kind = kind;
        Version = version;
        Copyright = copyright;
        Edition = edition;
        Build = build;
        Active = active;
    }

    public T0 Name { get; }
    public T1 Kind { get; }
    public T2 Version { get; }
    public T3 Copyright { get; }
    public T4 Edition { get; }
    public T5 Build { get; }
    public T6 Active { get; }
}
