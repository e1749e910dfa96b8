/*
 * Binds a method to an instance that has a guid so the method can be executed later, and builds a
 * path naming the pair from the literal "EntityComponentMethod", the guid and the method name. The
 * parameterless constructor lets a factory create one through new(), after which InstantiateWith
 * must be called before any other member is used.
 */
using EntityTypes.ExposedDetails.Attributes;
using Entities.Connection;
using System.Reflection;
using Entities.ExposedDetails.DetailContainers;

namespace Entities.ExposedDetails.Methods 
{
    public class ExposedMethodContainer<InstanceType> : BaseExposedMethodContainer where InstanceType : IHaveGuid 
    {
        private MethodInfo methodInfo;
        public InstanceType instance { get; private set; }
        public readonly ExposedPropertyType propertyType;
        public override string uniquePropertyTargetPath { get; set; }
        public override string name => methodInfo.Name;
        
        public ExposedMethodContainer(InstanceType instance, MethodInfo methodInfo) 
        {
            InstantiateWith(instance, methodInfo);
        }
        
        /// <summary>
        /// Exists for creating derived classes that want to edit the instance reference that needs to remain 'ExposedMethodContainer'
        /// </summary>
        public ExposedMethodContainer() 
        {
        }

        public void InstantiateWith(InstanceType instance, MethodInfo methodInfo) 
        {
            this.methodInfo = methodInfo;
            this.instance = instance;
            // The path is built only here, so it reflects the instance guid at the time of
            // binding.
            uniquePropertyTargetPath = SerializedPropertyChange.BuildPath(new[] { "EntityComponentMethod", instance.guid.ToString(), methodInfo.Name });
        }

        /// <summary>
        /// Invokes with no arguments, so the bound method must take none.
        /// </summary>
        public override void Execute() => methodInfo.Invoke(instance, new object[0]);

        public override string GetInstanceGuid() => instance.guid.ToString();

        public override object GetInstance() => instance;
    }
}
