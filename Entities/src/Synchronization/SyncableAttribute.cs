/*
 * Tags methods, properties or fields with the name SynchronizationFactory looks them up by.
 */
using System;

namespace Entities.Synchronization
{

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Method)]
    public class SyncableAttribute : Attribute
    {
        public string name { get; set; }

        public SyncableAttribute(string name)
        {
            this.name = name;
        }
    }
}
