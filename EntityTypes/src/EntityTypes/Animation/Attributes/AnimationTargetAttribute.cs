/*
 * Marks a field or property as animatable under a curve tag, optionally split into named
 * sub-targets. targets builds the "tag.sub" names once and caches them. ValidateTarget checks that
 * the tag holds no digit and that every sub-target names a public property or field on the given
 * type.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Runtime.CompilerServices;


namespace EntityTypes.Animation.Attributes
{
		[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
	public class AnimationTargetAttribute : Attribute
	{
				/// <summary>
				/// Filled on the first read of targets. Later changes to curveTag or subTargets
				/// through the protected setters are not seen.
				/// </summary>
				IReadOnlyList<string> targetsCache;

				public string curveTag { get; protected set; }
				public string[] subTargets { get; protected set; }

				public IReadOnlyList<string> targets => targetsCache ?? (targetsCache = GetTargets());

				public bool hasSubTargets => subTargets != null && subTargets.Length > 0;

				public bool syncOnLiveInput { get; protected set; }

				public bool skipKeyReducer { get; protected set; }

				public bool preExtrapolateAsDefault { get; protected set; }
				public bool isActionRestricted { get; protected set; }


		/// <summary>
		/// Shorthand with syncOnLiveInput true and the other flags false.
		/// </summary>
		public AnimationTargetAttribute(string curveTag, params string[] subTargets) : this(curveTag, true, false, false, subTargets) { }

		public AnimationTargetAttribute(string curveTag, bool syncOnLiveInput, bool skipKeyReducer, bool preExtrapolateAsDefault, params string[] subTargets)
		{
			this.curveTag = curveTag;
			this.syncOnLiveInput = syncOnLiveInput;
			this.skipKeyReducer = skipKeyReducer;
			this.subTargets = subTargets;
			this.preExtrapolateAsDefault = preExtrapolateAsDefault;
		}

		/// <summary>
		/// Without a curveTag the member's own name is the tag.
		/// </summary>
		public AnimationTargetAttribute([CallerMemberName] string curveTag = null, bool syncOnLiveInput = true, bool skipKeyReducer = false,
			bool preExtrapolateAsDefault = false, bool isActionRestricted = false) : this(curveTag, syncOnLiveInput, skipKeyReducer, preExtrapolateAsDefault, subTargets: null)
		{
			// Only this constructor sets isActionRestricted; the others leave it false.
			this.isActionRestricted = isActionRestricted;
		}


		public IReadOnlyList<string> GetTargets()
		{
			if (subTargets == null)
			{
				// Only a null array falls back to the tag itself, e.g. "deformValue" gives
				// ["deformValue"]; an empty array gives an empty list below.
				return new[] { curveTag };
			}

			// For example, tag "pos" with sub-targets "X" and "Y" gives "pos.X" and "pos.Y".
			return Array.ConvertAll(subTargets, subtarget => $"{curveTag}.{subtarget}");
		}

		public bool ValidateTarget(Type variableType)
		{
			return ValidateMainTarget() && ValidateSubTargets(variableType);
		}

		bool ValidateMainTarget()
		{
			// Matches only a non-empty tag with no decimal digit anywhere, e.g. "deformValue"
			// passes and "bone2" fails.
			string pattern = @"^\D+$";
			return Regex.IsMatch(curveTag, pattern, RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
		}

		bool ValidateSubTargets(Type variableType)
		{
			// Null sub-targets count as valid.
			if (subTargets != null)
				foreach (string subTarget in subTargets)
				{
					// The single-name lookups search public static and instance members,
					// case-sensitively.
					PropertyInfo propertyInfo = variableType.GetProperty(subTarget);

					if (propertyInfo != null)
					{
						continue;
					}

					FieldInfo fieldInfo = variableType.GetField(subTarget);
					if (fieldInfo != null)
					{
						continue;
					}

					// The first sub-target that matches neither a property nor a field fails the
					// whole check.
					return false;
				}

			return true;
		}
	}
}
