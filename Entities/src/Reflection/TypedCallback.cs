/*
 * Turns a property's get or set MethodInfo into an untyped delegate over object arguments. The
 * public methods close a private generic helper over the owner type and value type by reflection.
 * The helper binds the method into a strongly typed open-instance delegate and wraps it in a
 * lambda that casts the object arguments.
 */
using System;
using System.Reflection;
using Serilog;

namespace Entities.Reflection {
    public class TypedCallback {
        private static readonly ILogger _logger = Abstractions.Helper.Logger.GetLogger().ForContext<TypedCallback>();

        public static Func<object, object> MagicGetMethod(Type ownerType, MethodInfo method) {
            var mi = typeof(TypedCallback).GetMethod("MagicMethodHelperGet", BindingFlags.NonPublic | BindingFlags.Static);
            // ownerType must be a reference type, because the helpers carry a class constraint and
            // MakeGenericMethod throws ArgumentException for a value type.
            var genericMi = mi.MakeGenericMethod(ownerType, method.ReturnType);
            var ret = genericMi.Invoke(null, new object[] { method });
            return (Func<object, object>)ret;
        }

        public static Action<object, object> MagicSetMethod(Type ownerType, MethodInfo method, Type propertyType) {
            var mi = typeof(TypedCallback).GetMethod("MagicMethodHelperSet", BindingFlags.NonPublic | BindingFlags.Static);
            var genericMi = mi.MakeGenericMethod(ownerType, propertyType);
            var ret = genericMi.Invoke(null, new object[] { method });
            return (Action<object, object>)ret;
        }

        private static Action<object, object> MagicMethodHelperSet<TTarget, TSetValue>(MethodInfo method) where TTarget : class {
            var func = (Action<TTarget, TSetValue>)Delegate.CreateDelegate(typeof(Action<TTarget, TSetValue>), method);
            return (target, value) => {
                try {
                    func.Invoke((TTarget)target, (TSetValue)value);
                } catch (InvalidCastException castException) {
                    _logger.Error($"TypedCallback.MagicMethodHelperSet(): castException: {castException}");
                }
            };
        }

        private static Func<object, object> MagicMethodHelperGet<TTarget, TReturn>(MethodInfo method) where TTarget : class {
            var func = (Func<TTarget, TReturn>)Delegate.CreateDelegate(typeof(Func<TTarget, TReturn>), method);
            // Unlike the setter, a wrong owner type here throws InvalidCastException to the
            // caller.
            return target => func((TTarget)target);
        }
    }
}
