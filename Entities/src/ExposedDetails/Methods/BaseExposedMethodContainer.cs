/*
 * Abstract, non-generic handle for a method that can be executed on some instance, so callers can
 * run, name and locate it without knowing the instance's type.
 */
namespace Entities.ExposedDetails.Methods
{
    public abstract class BaseExposedMethodContainer
    {
        public abstract string uniquePropertyTargetPath { get; set; }
        public abstract string name { get; }

        public abstract void Execute();

        public abstract string GetInstanceGuid();
        
        public abstract object GetInstance();
    }
}
