using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Xunit;

namespace Tests;

// A2 expressions (001's Expression2), A3 the expression scope (ExpressionHost, BindingTemplate, ReflectionMemberBinder).
public class AppExpressionTests
{
	[Fact]
	public void ExpressionComputesAndWritesBackItsFoldedValue()
	{
		var e = new Expression2("(2 + 3 * Max(1, 4)) / 7 >= 2 && true ? PI : 7");
		e.Scopes.Add(Expression2.GetBuiltins());
		Assert.Equal(Math.PI, e.Evaluate());
		// Built-ins are pure, so the whole tree folds to one constant.
		Assert.Equal(string.Format(CultureInfo.InvariantCulture, "Eval:{0}", Math.PI), e.ToString());
		Assert.Equal(-2, new Expression2("8 / 2 / 2 - 4").Evaluate());

		Assert.Throws<InvalidDataException>(() => new Expression2("2 +* 3"));
		Assert.Throws<InvalidDataException>(() => new Expression2("(1 + 2"));
		Assert.Throws<InvalidOperationException>(() => new Expression2("nothing(1)").Evaluate());
	}

	[Fact]
	public void SignedExpressionsCallEachOtherThroughARootScope()
	{
		// As the timeline ruler loads its definitions: built-ins, then a shared root scope.
		var root = new Expression2.FunctionTable();
		root.SetFallback(true);
		Expression2 Define(string signature, string body)
		{
			var e = new Expression2(body);
			e.Scopes.Add(Expression2.GetBuiltins());
			e.Scopes.Add(root);
			e.DefineSignature(signature);
			root.RegisterExpression(e);
			return e;
		}
		Define("sq(x)", "x * x");
		var arc = Define("arcIn(x)", "x < 0.5 ? sq(x) * 2 : 1 - sq(1 - x) * 2");
		Assert.Same(arc, root.Find("arcIn", 1).expression);
		Assert.Equal(1, arc.GetParameterCount());
		Assert.Equal(0.18, arc.Evaluate(new[] { 0.3 }), 12);
		Assert.Equal(0.92, arc.Evaluate(new[] { 0.8 }), 12);
		Assert.Throws<ArgumentException>(() => arc.Evaluate(new[] { 1.0, 2.0 }));

		// A definition that reaches itself is refused instead of overflowing the stack.
		var loop = Define("loop(x)", "loop(x) + 1");
		Assert.Throws<InvalidOperationException>(() => loop.Evaluate(new[] { 1.0 }));
	}

	[Fact]
	public void TemplatesEvaluateAgainstTheHostScope()
	{
		var host = new ExpressionHost();
		var template = new BindingTemplate(host);
		// FL and Math are named children; the function library and the constants are also searched unnamed.
		Assert.Equal($"gain 10, 3, 2 in {DateTime.Now.Year}", template.Resolve("gain [FL.clamp(12, 0, 10)], [Math.Max(2, 3)], [strlen(\"ab\")] in [NowYear]", null));
		Assert.False(BindingTemplate.IsBindingExpression(template.Parse("plain")));
		Assert.StartsWith("<!", template.Resolve("[missing]", null));
	}

	[Fact]
	public void VariableChangesReachSubscribersOncePerOutermostBatch()
	{
		var host = new ExpressionHost();
		var template = new BindingTemplate(host);
		int started = 0, fired = 0;
		host.AddBatchStarted(() => started++);
		var parsed = template.Parse("[NowSecond]");
		template.Render(parsed, null);
		template.Subscribe(parsed, () => fired++);

		host.BeginBatch();
		host.GetContext().Notify("NowSecond");
		host.GetContext().Notify("NowSecond");
		host.GetContext().Notify("NowYearShort");
		Assert.Equal(0, fired);
		host.EndBatch();
		Assert.Equal((1, 1), (started, fired));

		// Unsubscribed, the template no longer hears of changes.
		template.Unsubscribe(parsed, null);
		host.GetContext().Notify("NowSecond");
		Assert.Equal((2, 1), (started, fired));
		GC.KeepAlive(parsed);
	}

	[Fact]
	public void ReflectionMemberBinderResolvesMembersByName()
	{
		var fl = new ReflectionMemberBinder(typeof(Cantabile.Utils.FunctionLibrary));
		object result;
		// A single method of that name gets its arguments converted to its parameter types.
		var args = new object[] { "8192" };
		Assert.True(fl.TryCallChild("HI7", args, out result));
		Assert.Equal(64, result);
		Assert.IsType<double>(args[0]);
		Assert.False(fl.TryCallChild("nothing", new object[0], out result));
		// Overloads exist but none fits: an error, not "not found".
		Assert.Throws<InvalidOperationException>(() => fl.TryCallChild("substr", new object[] { "a", 1, 2, 3 }, out result));

		// An object's binder sees its instance members, a type's binder only the static ones.
		Assert.True(new ReflectionMemberBinder(new List<int> { 1, 2, 3 }).TryGetChildValue("count", out result));
		Assert.Equal(3, result);
		Assert.False(new ReflectionMemberBinder(typeof(List<int>)).TryGetChildValue("Count", out result));
		Assert.True(new ReflectionMemberBinder(typeof(Math)).TryGetChildValue("pi", out result));
		Assert.Equal(Math.PI, result);
	}
	[Fact]
	public void ChainedLogicalOperatorsInATemplateGiveABool()
	{
		var template = new BindingTemplate(new ExpressionHost());
		Assert.Equal(true.ToString(), template.Resolve("[1 < 2 && 2 < 3 && 3 < 4]", null));
	}

	[Fact]
	public void BlockCommentEndsAtItsTerminator()
	{
		// A comment closed by "**/" ends there, so the terms after it still count.
		Assert.Equal(3, new Expression2("1 /* one **/ + 2").Evaluate());
	}

	[Fact]
	public void TemplateCallPassesANullArgumentToTheLibrary()
	{
		var template = new BindingTemplate(new ExpressionHost());
		// length() takes any object and counts null as 1.
		Assert.Equal("1", template.Resolve("[length(null)]", null));
	}

	// Weeks start on Sunday and the first, partial week of the month is week 1.
	static int WeekOfMonth(DateTime now) => (now.Day - 1 + (int)new DateTime(now.Year, now.Month, 1).DayOfWeek) / 7 + 1;

	// The week within the month, plain and padded, as every other X/XPadded pair of variables gives it.
	[Fact]
	public void WeekOfMonthVariablesCountWeeksWithinTheMonthAndOnlyThePaddedOneIsPadded()
	{
		var template = new BindingTemplate(new ExpressionHost());
		int week = WeekOfMonth(DateTime.Now);
		Assert.Equal($"{week} {week:00} {week}", template.Resolve("[NowWeekOfMonth] [NowWeekOfMonthPadded] [NowWeekOfMonthNumber]", null));
	}
}
