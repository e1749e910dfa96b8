/*
 * Maps each EntityVisibilityState to an opacity and to the next state in a fixed cycle, and offers
 * two equality tests. SHOW is fully opaque, GHOST is half transparent and HIDE is fully
 * transparent; any other value throws NotImplementedException.
 */
using System;

using Entities.Helper.Enums;

using EntityTypes.Color;

namespace Entities.Extensions {
    public static class EntityVisibilityStateExtensions {
        public static Alpha ToAlpha(this EntityVisibilityState state) {
            return state switch {
                EntityVisibilityState.SHOW => new Alpha(1f),
                EntityVisibilityState.HIDE => new Alpha(0f),
                EntityVisibilityState.GHOST => new Alpha(0.5f),
                _ => throw new NotImplementedException()
            };
        }

        public static bool IsVisible(this EntityVisibilityState visibilityState) => visibilityState == EntityVisibilityState.SHOW;

        public static bool IsHidden(this EntityVisibilityState visibilityState) => visibilityState == EntityVisibilityState.HIDE;

        /// <summary>
        /// Cycles SHOW to GHOST to HIDE and back to SHOW, so three calls from any defined state
        /// return to it; undefined values throw.
        /// </summary>
        public static EntityVisibilityState GetNextState(this EntityVisibilityState state) {
            return state switch {
                EntityVisibilityState.SHOW => EntityVisibilityState.GHOST,
                EntityVisibilityState.GHOST => EntityVisibilityState.HIDE,
                EntityVisibilityState.HIDE => EntityVisibilityState.SHOW,
                _ => throw new NotImplementedException()
            };
        }
    }
}
