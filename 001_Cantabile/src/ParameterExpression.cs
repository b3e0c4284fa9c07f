/*
 * Expression node that reads a named value. With no inner expression, the name is looked up in the
 * context stack. Otherwise the inner expression is evaluated and the name is read from the
 * resulting object as a property or field. A failed lookup throws a SerializationException and a
 * null instance throws a DocumentException; both carry Target.
 */
using System;
using Cantabile;

sealed class ParameterExpression : ExpressionFilterBase
{
    public string parameterName;
    public ExpressionFilterBase inner;

    public ParameterExpression(StateLocator locator, ExpressionFilterBase innerExpression, string name) : base(locator)
    {
        inner = innerExpression;
        parameterName = name;                
    }

    public override object Evaluate(ContextStack context)
    {
        if (inner == null)
        {
            object result;
            if (context.TryLookup(parameterName, out result, 0))
                return result;

            throw new SerializationException(string.Format("Failed to resolve '{0}'", parameterName), Target);
        }
        else
        {
            // Evaluate the instance
            var instance = inner.Evaluate(context);
            if (instance == null)
            {
                // The message names the type of the inner expression, not the value it produced.
                throw new DocumentException(string.Format("'{0}' expression evaluated to null", inner.GetType()), Target);
            }

            // Try to resolve it
            object result;
            if (ObjectUtils.TryGetProperty(instance, parameterName, out result))
                return result;

            throw new SerializationException(string.Format("Object of type '{0}' doesn't have property or field '{1}'", instance.GetType().ToString(), parameterName), Target);
        }
    }

    internal override void WriteBody(int depth)
    {
        if (inner != null)
        {
            // The instance expression is printed one level deeper than the member name.
            WriteIndented(depth, "GetMember: '{0}' Instance:", parameterName);
            inner.WriteBody(depth + 1);
            return;
        }

        WriteIndented(depth, "GetMember: '{0}'", parameterName);
    }
}
