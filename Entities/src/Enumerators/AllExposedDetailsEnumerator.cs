/*
 * Walks every detail under a root detail breadth-first. Leaves and containers are both yielded,
 * and each container's nested details are appended to a working list, so they come after every
 * detail already queued. The root itself is never yielded.
 */
namespace Entities.Enumerators
{
	using System.Collections;
	using System.Collections.Generic;
	using Entities.ExposedDetails;
	using Entities.ExposedDetails.DetailContainers;

	public class AllExposedDetailsEnumerator : IEnumerable<BaseExposedDetail>
	{
		readonly BaseExposedRootDetail exposedRootDetail;

		public AllExposedDetailsEnumerator(BaseExposedRootDetail exposedRootDetail)
		{
			this.exposedRootDetail = exposedRootDetail;
		}

		public IEnumerator<BaseExposedDetail> GetEnumerator()
		{
			List<BaseExposedDetail> allItems = new List<BaseExposedDetail>();
			allItems.AddRange(exposedRootDetail.exposedDetails);
			// Count is read again on every pass because the list grows inside the loop. A detail
			// that is neither a leaf nor a container is skipped and not expanded.
			for (int i = 0; i < allItems.Count; i++)
			{
				BaseExposedDetail item = allItems[i];
				switch (item)
				{
					case ExposedLeaf leaf:
						yield return leaf;
						break;
					case ExposedContainer container:
						yield return item;
						allItems.AddRange(container.nestedDetails);
						break;
				}
			}
		}

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
