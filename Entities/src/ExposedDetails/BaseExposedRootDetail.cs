using Entities.ExposedDetails.DetailContainers;
using Entities.Persistence;
using System.Collections.Generic;
using System.Numerics;
using Entities;

namespace Entities.ExposedDetails
{
	/// <summary>
	/// Base class for root details, these are used to track exposed entity detail instances.
	/// </summary>
	public abstract class BaseExposedRootDetail
	{
		/// <summary>
		/// Gets, the instance this details instance is tracking.
		/// </summary>
		public abstract object instance { get; }

		/// <summary>
		/// The world this details instance belongs to.
		/// </summary>
		public World world { get; protected set; }

		/// <summary>
		/// Finds a detail by its member name.
		/// </summary>
		public BaseExposedDetail FindDetail(string memberName)
		{
			// Returns the first match or null. List items have no member info, so a list item in
			// this list would throw here.
			return exposedDetails.Find(x => x.memberName == memberName);
		}

		/// <summary>
		/// Finds a detail by its member name and type.
		/// </summary>
		public DetailType FindDetail<DetailType>(string memberName) where DetailType : BaseExposedDetail
		{
			// The cast through object throws if the match is of another detail type; a missing
			// name still gives null.
			return (DetailType)(object)exposedDetails.Find(x => x.memberName == memberName);
		}

		
		/// <summary>
		/// Finds a detail by its friendly name.
		/// </summary>
		public DetailType FindDetailByFriendlyName<DetailType>(string friendlyName) where DetailType : BaseExposedDetail
		{
			// This calls GetFriendlyName on each detail in turn, which for list items reads their
			// value, until one matches.
			return (DetailType)(object)exposedDetails.Find(x => x.GetFriendlyName() == friendlyName);
		}
		/// <summary>
		/// This is a public settable list, so callers can replace or change it. Lookups see
		/// whatever it holds at call time.
		/// </summary>
		public List<BaseExposedDetail> exposedDetails { get; set; } = new List<BaseExposedDetail>();
	
		/// <summary>
		/// Gets the unique property target path this detail, this path is used to encode the address of properties being changed on entities.
		/// </summary>
		internal abstract string GetUniquePropertyTargetPathPrefix();
	}
}
