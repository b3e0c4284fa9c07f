namespace Cantabile.Resources
{
    /// <summary>
    /// Named texts of the profiler views.
    /// The program's own text is not part of this source tree, so each member answers with text
    /// made from its name alone: the same name always gives the same text.
    /// </summary>
    public static class Texts
    {
        static string Text(string name)
        {
            return "#" + name;
        }

        public static string KeyDown => Text("KeyDown");
        public static string KeyUp => Text("KeyUp");
        public static string Results_Latency => Text("Results_Latency");
        public static string Results_Load => Text("Results_Load");
        public static string Results_Meters => Text("Results_Meters");
    }
}
