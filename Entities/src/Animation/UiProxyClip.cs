/*
 * Defines an animation clip that carries a union type number, a settable name and a function
 * which, given a World, asynchronously produces a BaseClip.
 */
using System;
using System.Threading.Tasks;
using Entities.Persistence;

namespace Entities.Animation
{
    public sealed class UiProxyClip : AnimationClip
    {
        public int UnionType { get; }
        public Func<World, Task<BaseClip>> LazyLoad { get; }
        public override string name { get; set; }

        public UiProxyClip(int unionType, Func<World, Task<BaseClip>> lazyload)
        {
            UnionType = unionType;
            LazyLoad = lazyload;
        }
    }
}
