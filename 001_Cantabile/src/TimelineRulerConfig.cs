/*
 * Ruler configuration loaded from JSON through PetaJson. Each entry in Definitions is a named
 * expression registered in a shared root function table. After loading, the one-argument arcIn and
 * arcOut definitions are looked up and kept as easing curves. Each tick's scalar expression is
 * then evaluated and passed through arcIn. A static default instance uses the identity expression
 * "x" for both curves.
 */
using System.Collections.Generic;

public sealed class TimelineRulerConfig : PetaJson.IJsonLoaded
{
    // Public properties

    [Configurable("debug")]
    public bool Debug { get; set; }

    [Configurable("name")]
    public string Name { get; set; }

    [Configurable("definitions", IsRequired = true)]
    public Dictionary<string, Expression2> Definitions = new Dictionary<string, Expression2>();

    [Configurable("uiKinds", IsRequired = true)]
    public Dictionary<string, TickGroup> UiKinds = new Dictionary<string, TickGroup>();

    /// <summary>
    /// The table shared by all definitions and tick expressions, so they can call each other by
    /// signature.
    /// </summary>
    Expression2.FunctionTable RootScope;
    Expression2 ArcIn;
    Expression2 ArcOut;

    // Tag
    string _tag;

    public string GetTag()
    {
        return _tag;
    }

    public void SetTag(string tag)
    {
        _tag = tag;
    }
    // Default arc easings
    static TimelineRulerConfig s_Default;
    /// <summary>
    /// In the default instance both curves return their input unchanged. For example,
    /// CurveFromPosition(0.25) gives 0.25.
    /// </summary>
    static TimelineRulerConfig()
    {
        s_Default = new TimelineRulerConfig();
        s_Default.ArcIn = new Expression2("x");
        s_Default.ArcOut = new Expression2("x");
        s_Default.ArcIn.DefineSignature("arcIn(x)");
        s_Default.ArcOut.DefineSignature("arcOut(x)");
    }

    public static TimelineRulerConfig GetInstance()
    {
        return s_Default;
    }

    public TimelineRulerConfig()
    {
        // Setup default variable scope
        var rootScope = new Expression2.FunctionTable();
        rootScope.SetFallback(true);
        RootScope = rootScope;
    }

    /// <summary>
    /// Attaches the builtin table and the shared root table as scopes of an expression.
    /// </summary>
    void AddScopeItems(Expression2 expr)
    {
        expr.Scopes.Add(Expression2.GetBuiltins());
        expr.Scopes.Add(RootScope);
    }

    // Load callback
    void PetaJson.IJsonLoaded.OnJsonLoaded(PetaJson.IJsonReader reader)
    {
        // Init everything
        foreach (var kv in Definitions)
        {
            AddScopeItems(kv.Value);
            // The dictionary key is used as the signature, so a key such as "arcIn(x)" defines a
            // one-argument function.
            kv.Value.DefineSignature(kv.Key);
            RootScope.RegisterExpression(kv.Value);
        }

        // Resolve dependencies
        ArcIn = RootScope.Find("arcIn", 1).expression;
        ArcOut = RootScope.Find("arcOut", 1).expression;

        // Process ui kinds
        foreach (var k in UiKinds)
        {
            foreach (var tick in k.Value.Ticks)
            {
                AddScopeItems(tick.Scalar);
                // Ticks are evaluated after all definitions are registered, so a scalar can call
                // any of them. The curved value goes through arcIn.
                tick.normalizedValue = tick.Scalar.Evaluate();
                tick.curvedValue = CurveFromTime(tick.normalizedValue);
            }
        }
    }

    /// <summary>
    /// Negative input is raised to 0. There is no upper limit, unlike CurveFromPosition.
    /// </summary>
    public double CurveFromTime(double scalar)
    {
        if (scalar < 0)
            scalar = 0;
        return ArcIn.Evaluate(new double[] { scalar });
    }

    /// <summary>
    /// Input is clamped to the range 0 to 1. For example, 1.7 becomes 1 and -0.2 becomes 0 before
    /// arcOut runs.
    /// </summary>
    public double CurveFromPosition(double ui)
    {
        if (ui < 0)
            ui = 0;
        if (ui > 1)
            ui = 1;
        return ArcOut.Evaluate(new double[] { ui });
    }

    public sealed class TickGroup
    {
        [Configurable("ticks", IsRequired = true)]
        public List<RulerTick> Ticks = new List<RulerTick>();
    }

    public sealed class RulerTick
    {
        [Configurable("scalar")]
        public Expression2 Scalar;

        public double normalizedValue;
        public double curvedValue;

        [Configurable("kind")]
        public UITickKind Kind;

        /// <summary>
        /// Stays true when the JSON omits "snap".
        /// </summary>
        [Configurable("snap")]
        public bool Snap = true;

        [Configurable("label")]
        public string Label;
    }

    public enum UITickKind
    {
        major = 0,
        minor = 1,
        hotStart = 2,
        hotEnd = 3,
        clipIndicator = 4,
    }
}
