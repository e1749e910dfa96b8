/*
 * Resolves a string name to a member marked Syncable on a path segment and wraps it for later
 * invocation or assignment. FindMethod and FindProperty compare each candidate's Syncable name
 * with the requested one and take the first exact match. They wrap the match in a
 * SynchronizationMethod or SynchronizationProperty. Both wrappers share a base that reads the
 * Syncable name once and builds a target path from the container's TotalPath. For an Entity,
 * FindMethod with "entityRename" yields a wrapper around Rename, whose Execute then needs one
 * string argument.
 */
using Entities.Helper;
using System;
using System.Reflection;

namespace Entities.Synchronization
{
    public static class SynchronizationFactory
    {
        /// <summary>
        /// A miss throws an exception instead of returning false, so a call that returns at all
        /// returns true.
        /// </summary>
        public static bool FindMethod(ISynchronizedMemberPathSegment memberContainer, string methodName, out SynchronizationMethod synchronizationMethod) {
            var allMethods = ReflectionHelper.GetAllMethodsOfAttribute(memberContainer.GetType(), typeof(SyncableAttribute));

            MethodInfo foundMethod = null;
            foreach(var method in allMethods)
            {
                // string.Equals here is ordinal and case-sensitive.
                if(method.GetCustomAttribute<SyncableAttribute>().name.Equals(methodName)) {
                    foundMethod = (MethodInfo)method;
                    break;
                }
            }

            if(foundMethod == null) throw new Exception($"Method '{methodName}' not found in type '{memberContainer.GetType()}' for totalPath:{memberContainer.TotalPath} and pathSemgent:{memberContainer.PathSegment}");

            synchronizationMethod = new SynchronizationMethod(memberContainer, foundMethod);

            return synchronizationMethod != null;
        }

        /// <summary>
        /// Searches the members that ReflectionHelper.GetAllMembersRecursively returns for the
        /// container. Unlike FindMethod, a miss returns false with a null result.
        /// </summary>
        public static bool FindProperty(ISynchronizedMemberPathSegment memberContainer, string memberName, out SynchronizationProperty synchronizationProperty) {
            var allMembers = ReflectionHelper
                .GetAllMembersRecursively(memberContainer, typeof(SyncableAttribute));

            HierarchyMemberInfo foundMember = null;
            foreach(HierarchyMemberInfo member in allMembers)
            {
                if(member.member.GetCustomAttribute<SyncableAttribute>().name.Equals(memberName)) {
                    foundMember = member;
                    break;
                }
            }

            if(foundMember == null) {
                synchronizationProperty = null;
                return false;
            }

            synchronizationProperty = new SynchronizationProperty(memberContainer, foundMember);
            return true;
        }
    }

    public abstract class SynchronizationMember
    {
        /// <summary>
        /// Captured at construction from the container's TotalPath. For an Entity that path embeds
        /// the guid, so a wrapper made before ChangeId keeps the old path.
        /// </summary>
        public string uniquePropertyTargetPath { get; private set; }
        public string friendlyName { get; private set; }
        public string name => memberInfo.Name;

        protected ISynchronizedMemberPathSegment memberContainer { get; private set; }
        protected MemberInfo memberInfo { get; private set; }

        public SynchronizationMember(
            ISynchronizedMemberPathSegment    memberContainer,
            MemberInfo memberInfo
        ) {
            this.memberContainer = memberContainer;
            this.memberInfo = memberInfo;

            // The member must carry SyncableAttribute, or this dereference throws
            // NullReferenceException.
            friendlyName = memberInfo.GetCustomAttribute<SyncableAttribute>().name;
            uniquePropertyTargetPath = Connection.SerializedPropertyChange.BuildPath(memberContainer.TotalPath, friendlyName);
        }
    }

    public class SynchronizationMethod : SynchronizationMember
    {
        private MethodInfo methodInfo;

        public SynchronizationMethod(
            ISynchronizedMemberPathSegment    memberContainer,
            MethodInfo methodInfo
        ) : base(memberContainer, methodInfo) {
            this.methodInfo = methodInfo;
        }

        /// <summary>
        /// Passes an empty argument array, so it only suits parameterless methods; otherwise
        /// MethodInfo.Invoke throws TargetParameterCountException. An exception from the invoked
        /// method arrives wrapped in TargetInvocationException.
        /// </summary>
        public void Execute() => methodInfo.Invoke(memberContainer, new object[0]);

        public void Execute(params object[] parameters)
        {
            methodInfo.Invoke(memberContainer, parameters);
        }
    }

    public class SynchronizationProperty : SynchronizationMember
    {
        private IMemberInfo member;

        public SynchronizationProperty(
            ISynchronizedMemberPathSegment    memberContainer,
            IMemberInfo memberInfo
        ) : base(memberContainer, memberInfo.member) {
            member = memberInfo;
        }

        public void SetValue(object value) {
            // Delegates to the wrapped member and does nothing when it is null.
            member?.SetValue(value);
        }
    }
}
