/*
 * Expression node that calls a method with argument expressions and returns the result. The
 * arguments are evaluated first, in list order. The call then goes either to the object produced
 * by evaluating target, by name through reflection, or, when there is no target, to a function
 * resolved by the context. Any failure during the call is rethrown as a DocumentException that
 * names the method and carries the inner message.
 */
using System;
using System.Collections.Generic;
using Cantabile;

sealed class MethodCallExpression : ExpressionFilterBase
{
    public string methodName;
    public ExpressionFilterBase target;
    /// <summary>
    /// Filled by whoever builds the node. It starts empty, which gives a call with no arguments.
    /// </summary>
    public List<ExpressionFilterBase> arguments = new List<ExpressionFilterBase>();

    public MethodCallExpression(StateLocator locator, ExpressionFilterBase instance, string name) : base(locator)
    {
        methodName = name;
        target = instance;
    }

    public override object Evaluate(ContextStack context)
    {
        // Find all arguments
        object[] args = new object[arguments.Count];
        for (int i=0; i<args.Length; i++)
        {
            args[i] = arguments[i].Evaluate(context);
        }

        // Invoke method
        object result;
        if (target != null)
        {
            // Object method
            var instance = target.Evaluate(context);
            // A null instance is reported before reflection runs. The message names the type of
            // the target expression, not a value.
            if (instance == null)
            {
                throw new DocumentException(string.Format("'{0}' expression evaluated to null", target.GetType()), Target);
            }

            try
            {
                // Binds by name and by the runtime types of the evaluated arguments through the
                // default binder, so the overload is chosen at call time.
                result = instance.GetType().InvokeMember(methodName, 
                             System.Reflection.BindingFlags.InvokeMethod,
                             Type.DefaultBinder, instance, args);
            }
            catch (Exception x)
            {
                throw new DocumentException(string.Format("Failed to invoke object method '{0}' - {1}", methodName, x.Message), Target);
            }
        }
        else
        {
            // Global method
            try
            {
                result = context.Invoke(methodName, args, 0);
            }
            catch (Exception x)
            {
                throw new DocumentException(string.Format("Failed to call function '{0}' - {1}", methodName, x.Message), Target);
            }
        }

        return result;
    }

    internal override void WriteBody(int depth)
    {
        // Prints the method name, then each argument one level deeper, then the instance
        // expression if there is one.
        WriteIndented(depth, "GetMethod: '{0}'", methodName);

        foreach (var a in arguments)
        {
            a.WriteBody(depth + 1);
        }

        if (target != null)
        {
            WriteIndented(depth, "Instance:");
            target.WriteBody(depth + 1);
        }
    }
}
