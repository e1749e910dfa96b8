/*
 * Holds process-wide static feature switches grouped per feature. Each group is loaded from
 * settings through its SetEnabled(ISettings) overload, and some can also be toggled through
 * SetEnabled(bool). When a group is loaded from settings, its sub-flags are ANDed with the group's
 * master switch, so a disabled group loads every sub-flag as false. Until the settings overloads
 * run, every property keeps its default of false. UIFlags exposes named getter/setter pairs for
 * these switches to a UI.
 */
using System;

namespace Entities.Helper
{
	/// <summary>
	/// This is a very simple feature flag class that can be used to enable or disable features in the application.
	/// It serves as an in-between for unreleased features or features under test.
	/// The flags are read from the application settings.
	/// </summary>
	public static class FeatureFlags
	{
		/// <summary>
		/// Of the four UI entries, three return fixed values and have setters that do nothing; only
		/// TeamSharedScenes reads and writes real state. For instance, the NewSyncingFramework
		/// entry reports true whatever the NewSyncingFramework properties hold.
		/// </summary>
		public static readonly FeatureFlagForUI[] UIFlags = new FeatureFlagForUI[] {
			new FeatureFlagForUI("NewSyncingFramework", () => true, (value) => { }),
			new FeatureFlagForUI("UseVirtualServerMode", () => false, (value) => { }),
            new FeatureFlagForUI("NewSyncingFramework.UseSQLite", () => false, (value) => { }),
			new FeatureFlagForUI("TeamSharedScenes", () => TeamSharedScenes.IsEnabled, TeamSharedScenes.SetEnabled)
		};

		public static class NewSyncingFramework
		{
			private const string KEEP_SCENE_AFTER_SYNC = "FeatureFlags.KeepSceneAfterSync";

			public static bool KeepSceneAfterSync { get; set; }

			public static bool UseOfflineDaysAsMinutes { get; set; }

			/// <summary>
			/// Reads two independent keys, each defaulting to false; this group has no master
			/// switch gating them.
			/// </summary>
			public static void SetEnabled(Jalvorix.Configuration.ISettings settings)
			{
				KeepSceneAfterSync = settings.GetValue(KEEP_SCENE_AFTER_SYNC, false);
				UseOfflineDaysAsMinutes = settings.GetValue("FeatureFlags.UseOfflineDaysAsMinutes", false);
			}

		}

		public static class TeamSharedScenes
		{
			private const string USE_TEAM_SHARED_SCENES = "FeatureFlags.UseTeamSharedScenes";
			private const string USE_ADMIN_EDIT_DELETE = "FeatureFlags.UseAdminEditDelete";
			private const string USE_OPEN_SCENE_AS_VIEWER = "FeatureFlags.UseOpenSceneAsViewer";

			/// <summary>
			/// Changes only the master switch. UseAdminEditDelete and UseOpenSceneAsViewer keep
			/// whatever values they had, unlike EntitiesResilience, which clears its sub-flags when
			/// disabled.
			/// </summary>
			public static void SetEnabled(bool value) => _isEnabled = value;

			public static void SetEnabled(Jalvorix.Configuration.ISettings settings)
            {
				// The master switch defaults to true when the key is absent, while both sub-flags
				// default to false.
				_isEnabled = settings.GetValue(USE_TEAM_SHARED_SCENES, true);
				UseAdminEditDelete = _isEnabled && settings.GetValue(USE_ADMIN_EDIT_DELETE, false);
				UseOpenSceneAsViewer = _isEnabled && settings.GetValue(USE_OPEN_SCENE_AS_VIEWER, false);
			}

			private static bool _isEnabled;
			public static bool IsEnabled => _isEnabled;
			public static bool UseAdminEditDelete { get; set; }
            public static bool UseOpenSceneAsViewer { get; set; }
		}

		public static class EntitiesResilience
        {
			private const string USE_ENTITIES_RESILIENCE = "FeatureFlags.UseEntitiesResilience";
			private const string USE_APPSYNC_LEVEL_POLICIES = "FeatureFlags.UseAppsyncLevelPolicies";
			private const string ALWAYS_THROW_APPSYNC = "FeatureFlags.AlwaysThrowFromAppsync";
			private const string LOG_CACHE_STATS = "FeatureFlags.LogCacheStats";
			private const string LOG_REQUEST_TIMES = "FeatureFlags.LogRequestTimes";

			/// <summary>
			/// Disabling clears every sub-flag. Enabling does not restore them from settings, so
			/// after an off-then-on cycle they stay false until SetEnabled(ISettings) runs again.
			/// </summary>
			public static void SetEnabled(bool value)
			{
				_isEnabled = value;
                if (!value)
                {
					UseAppsyncLevelPolicies = false;
					AlwaysThrowFromAppsync = false;
					LogCacheStats = false;
					LogRequestTimes = false;
                }
            }

			public static void SetEnabled(Jalvorix.Configuration.ISettings settings)
			{
				_isEnabled = settings.GetValue(USE_ENTITIES_RESILIENCE, false);
				// UseAppsyncLevelPolicies alone defaults to true. Example: settings holding only
				// UseEntitiesResilience=true give IsEnabled true, UseAppsyncLevelPolicies true and
				// the other three false.
				UseAppsyncLevelPolicies = _isEnabled && settings.GetValue<bool>(USE_APPSYNC_LEVEL_POLICIES, true);
				AlwaysThrowFromAppsync = _isEnabled && settings.GetValue<bool>(ALWAYS_THROW_APPSYNC, false);
				LogCacheStats = _isEnabled && settings.GetValue<bool>(LOG_CACHE_STATS, false);
				LogRequestTimes = _isEnabled && settings.GetValue<bool>(LOG_REQUEST_TIMES, false);
			}

			private static bool _isEnabled;

			public static bool IsEnabled => _isEnabled;
			public static bool UseAppsyncLevelPolicies { get; set; }
			public static bool AlwaysThrowFromAppsync { get; set; }
			public static bool LogCacheStats { get; set; }
			public static bool LogRequestTimes { get; set; }

		}
	}

	/// <summary>
	/// Binds a display name to a getter and a setter delegate; neither delegate is invoked during
	/// construction.
	/// </summary>
	public class FeatureFlagForUI
    {
		public string Name { get; }

		public Func<bool> IsEnabled { get; }
		
		public Action<bool> SetEnabled { get; }

		public FeatureFlagForUI(string name, Func<bool> isEnabled, Action<bool> setEnabled)
        {
			Name = name;
			IsEnabled = isEnabled;
			SetEnabled = setEnabled;
		}
    }
}
