using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace DevExpress.Xpf.ThemeDesigner.Utils {
    public static class ReflectionHelper {
        /// <summary>
        /// Binds a method of type, static when instance is null, to a delegate whose parameter and
        /// return types need only convert to the method's own.
        /// </summary>
        public static TDelegate CreateInstanceMethodHandler<TDelegate>(object instance, string methodName, BindingFlags flags, Type type) {
            MethodInfo method = type.GetMethod(methodName, flags);
            MethodInfo invoke = typeof(TDelegate).GetMethod("Invoke");
            var parameters = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
            var arguments = method.GetParameters().Select((p, i) => Expression.Convert(parameters[i], p.ParameterType));
            Expression target = method.IsStatic ? null : Expression.Convert(Expression.Constant(instance), type);
            Expression body = Expression.Call(target, method, arguments);
            if(invoke.ReturnType != typeof(void))
                body = Expression.Convert(body, invoke.ReturnType);
            return Expression.Lambda<TDelegate>(body, parameters).Compile();
        }
    }
}
