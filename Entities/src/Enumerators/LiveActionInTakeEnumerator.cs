/*
 * Walks the layers of an animation clip in order and yields each layer's action only when it is a
 * BaseLiveAction.
 */
using Entities.Animation;
using Entities.Animation.Actions.LiveActions;
using System.Collections;
using System.Collections.Generic;

namespace Entities.Enumerators
{
	public class LiveActionInTakeEnumerator : IEnumerable<BaseLiveAction>
	{
		protected readonly AnimationClip take;

		public LiveActionInTakeEnumerator(AnimationClip take)
		{
			this.take = take;
		}

		public IEnumerator<BaseLiveAction> GetEnumerator()
		{
			// The take is not checked at construction; it is first used when enumeration starts.
			foreach (var layer in take.GetLayers())
			{
				// The type pattern is false for null actions, so those layers are skipped along
				// with non-live actions.
				if (layer.action is BaseLiveAction action)
				{
					yield return action;
				}
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
