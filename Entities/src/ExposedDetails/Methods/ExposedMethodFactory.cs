/*
 * Finds each instance method marked with ExposedMethodAttribute on an object's runtime type and
 * wraps each one in a method container bound to that object.
 */
using EntityTypes.ExposedDetails.Attributes;
using System.Collections.Generic;
using System.Reflection;

namespace Entities.ExposedDetails.Methods
{
    public class ExposedMethodFactory
    {
        /// <summary>
        /// Shorthand that uses the plain ExposedMethodContainer as the container type.
        /// </summary>
        public static IReadOnlyList<ExposedMethodContainer<InstanceType>> GetMethods<InstanceType>(InstanceType instance) where InstanceType : IHaveGuid 
        {
            return GetMethods<ExposedMethodContainer<InstanceType>, InstanceType>(instance);
        }

        public static IReadOnlyList<ContainerType> GetMethods<ContainerType, InstanceType>(InstanceType instance) where ContainerType : ExposedMethodContainer<InstanceType>, new() where InstanceType : IHaveGuid
        {
            List<ContainerType> methodContainers = new List<ContainerType>();
            // Both public and non-public instance methods are scanned; static methods are skipped.
            MethodInfo[] objectMethods = instance.GetType().GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            foreach (MethodInfo method in objectMethods)
            {
                // IsDefined also matches attributes derived from ExposedMethodAttribute.
                if (method.IsDefined(typeof(ExposedMethodAttribute)))
                {
                    // The new() constraint is why containers are built empty and bound afterwards.
                    ContainerType methodContainer = new ContainerType();
                    methodContainer.InstantiateWith(instance, method);
                    methodContainers.Add(methodContainer);
                }
            }

            // An object with no marked methods yields an empty list.
            return methodContainers;
        }
    }
}
