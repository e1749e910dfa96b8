/*
 * Keeps one observable list per preset type, made of built-in presets from a static table plus the
 * team's custom presets from the team API's cached data, and mirrors add, update and delete to the
 * backend. The constructor creates an empty list for every enum value. Initialize must supply the
 * team and login APIs before LoadPresets or any backend call, and LoadPresets rebuilds each list
 * from scratch. Adding checks name, data, serializability, exact data type and the entitlement
 * limit before the backend record is created. Deleting flags the record as deleted rather than
 * removing it, and only presets whose CanBeModified is true count toward limits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Entities.Abstractions.Generics;
using Entities.Extensions;
using Entities.Persistence;
using Entities.Persistence.Notifications;
using Newtonsoft.Json;
using GarmeDor.models;
using StudioRuntimes.Exceptions;
using StudioRuntimes.FileAPI.Team;
using StudioRuntimes.Login;
using StudioRuntimes.Presets;
using StudioRuntimes.Syncing;
using StudioRuntimes.Utilities;
using ILogger = Serilog.ILogger;

namespace StudioRuntimes.Managers
{
    public class PresetsManager : IPresetsManager
    {
        /// <summary>
        /// Built-in presets shared by all instances; a type with no entry here, such as
        /// ACTOR_PROFILE, gets only custom presets, and the same instances are added again on every
        /// reload.
        /// </summary>
        internal static readonly Dictionary<StudioPresetType, List<IStudioPreset>> s_definedPresets = new Dictionary<StudioPresetType, List<IStudioPreset>>()
        {
            {
                StudioPresetType.EXPORT_OPTIONS,
                new List<IStudioPreset>()
                {
                    new DefinedExportOptionsPreset(DefinedExportOptionsPresets.DEFAULT, new EntitiesExporters.Export.ExportOptions()),
                    new DefinedExportOptionsPreset(DefinedExportOptionsPresets.UNREAL_ENGINE, new EntitiesExporters.Export.ExportOptions
                    {
                        SkeletonPreset = EntitiesExporters.Export.ExportSkeletonPreset.UE4,
                        AlwaysExportMeshAsSceneRoot = true,
                        RootNodeNaming = EntitiesExporters.Export.ExportRootNodeNaming.CHARACTER_NAME,
                        ExportAsSeparateFiles = true,
                        SkipActorSecondRootBone = true
                    }),
                }
            },
            {
                StudioPresetType.FACE_FILTERS,
                new List<IStudioPreset>()
                {
                    new DefinedFaceFiltersPreset(DefinedFaceFiltersPresets.DEFAULT, new Entities.Animation.Constraints.FaceCorrectionConfiguration()),
                    new DefinedFaceFiltersPreset(DefinedFaceFiltersPresets.CARSON_REED_IPHONE14, new Entities.Animation.Constraints.FaceCorrectionConfiguration()
                    {
                        IsApplyEyesSync = true,
                        SyncEyesThreshold = 21,
                        ApplyMultipliers = true,
                        EyesMult = 0.75f,
                        BrowsMult = 0.39f,
                        MouthMult = 0.77f,
                        ApplyEyeBlinkRange = true,
                    }),
                }
            },
        };
        
        private ITeamAPI _teamAPI;
        private ILoginAPI _loginAPI;
        private readonly ICommercialManager _commercialManager;
        private readonly ILogger _logger;
        /// <summary>
        /// GetPresets hands out these lists directly, so a caller subscribed to one sees every
        /// reload, add and delete.
        /// </summary>
        private readonly Dictionary<StudioPresetType, EventList<IStudioPreset>> _presets = new Dictionary<StudioPresetType, EventList<IStudioPreset>>();

        internal PresetsManager(ILogger logger, ICommercialManager commercialManager)
        {
            _logger = logger.ForContext<PresetsManager>();
            _commercialManager = commercialManager ?? throw new ArgumentNullException(nameof(commercialManager));
            
            // Filling every key up front lets GetPresets and the add and delete paths index the
            // dictionary without checking for a missing key.
            foreach (StudioPresetType presetType in Enum.GetValues(typeof(StudioPresetType)))
                _presets.Add(presetType, new EventList<IStudioPreset>());
        }

        /// <summary>
        /// Must run before LoadPresets, AddPreset, UpdatePreset or DeletePreset, since they all
        /// reach _teamAPI and adding also reads _loginAPI.
        /// </summary>
        internal void Initialize(ITeamAPI teamAPI, ILoginAPI loginAPI)
        {
            _teamAPI = teamAPI ?? throw new ArgumentNullException(nameof(teamAPI));
            _loginAPI = loginAPI ?? throw new ArgumentNullException(nameof(loginAPI));
        }

        internal void LoadPresets()
        {
            // Each list becomes built-ins first and then the team's non-deleted custom presets of
            // that type; records that fail to convert come back null and are filtered out.
            foreach (KeyValuePair<StudioPresetType, EventList<IStudioPreset>> pair in _presets)
            {
                pair.Value.Clear();// Clear presets to avoid duplication
                
                // Add defined presets
                if (s_definedPresets.TryGetValue(pair.Key, out List<IStudioPreset> definedPresets))
                    pair.Value.AddRange(definedPresets);
                
                // Add custom preset
                pair.Value.AddRange(GetRmpPresets(pair.Key)
                    .Select(x => ToStudioPreset(x))
                    .Where(x => x != null));
            }
        }

        /// <summary>
        /// Wraps a backend record in the custom class for its type; an unmapped type, or a
        /// constructor that throws on bad data, is logged and gives null, so one bad record does
        /// not stop the whole load.
        /// </summary>
        private IStudioPreset ToStudioPreset(RmpPreset rmpPreset)
        {
            try
            {
                StudioPresetType presetType = rmpPreset.PresetType.ToStudioPresetType();
                switch (presetType)
                {
                    case StudioPresetType.ACTOR_PROFILE: 
                        return new CustomActorProfilePreset(rmpPreset);
                    
                    case StudioPresetType.EXPORT_OPTIONS: 
                        return new CustomExportOptionsPreset(rmpPreset);
                    
                    case StudioPresetType.FACE_FILTERS:
                        return new CustomFaceFiltersPreset(rmpPreset);
                    
                    default:
                        throw new NotImplementedException();
                }
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "StudioPreset could not be created from RmpPreset '{Name}' ({Type})", rmpPreset.name, rmpPreset.PresetType.GetDescription());
            }

            return null;
        }

        /// <summary>
        /// Returns the live list; only a value outside the enum throws KeyNotFoundException.
        /// </summary>
        public IReadOnlyEventList<IStudioPreset> GetPresets(StudioPresetType type) => _presets[type];

        /// <summary>
        /// Nothing is sent to the backend unless every check passes, and the local list changes
        /// only after CreateRmpPreset returns, so a backend failure leaves the list as it was.
        /// </summary>
        public async Task<IStudioPreset> AddPreset<T>(StudioPresetType presetType, string presetName, T presetData)
        {
            if (string.IsNullOrWhiteSpace(presetName))
                throw new ArgumentNullException("Preset name cannot be null or whitespace");
            
            if (presetData is null)
                throw new ArgumentNullException("Preset data cannot be null");
            
            // The attribute is read from the declared T, while the next check uses the runtime
            // type, so both must pass.
            object[] typeAttributes = typeof(T).GetCustomAttributes(typeof(SerializableAttribute), true);
            if (typeAttributes is null || typeAttributes.Length == 0)
                throw new NotSupportedException($"Preset data class {typeof(T)} does not have the {nameof(SerializableAttribute)}");
            
            // Exact type equality: an instance of a class derived from the expected data type is
            // refused.
            if (PresetsHelper.StudioPresetDataType(presetType) != presetData.GetType())
                throw new InvalidCastException($"Preset data type {presetData.GetType()} does not match the expected type {PresetsHelper.StudioPresetDataType(presetType)}");
            
            // Throws when the count of modifiable presets is already at or above the team's limit;
            // a limit of 0 refuses every add.
            if (HasReachedCustomPresetsLimit(presetType))
                throw new EntitlementAccessViolationException(presetType.GetDescription() + " presets limit has been reached.");
            
            // Create the preset in the backend
            RmpPreset rmpPreset = await CreateRmpPreset(PresetsHelper.ToRmpPresetType(presetType), presetName, presetData);

            IStudioPreset preset = presetType switch
            {
                StudioPresetType.ACTOR_PROFILE => new CustomActorProfilePreset(rmpPreset),
                StudioPresetType.EXPORT_OPTIONS => new CustomExportOptionsPreset(rmpPreset),
                StudioPresetType.FACE_FILTERS => new CustomFaceFiltersPreset(rmpPreset),
                _ => throw new NotImplementedException(presetType.ToString()),
            };
            
            _presets[preset.PresetType].Add(preset);// Add the new preset to the list
            NotificationSystem.Log($"{preset.PresetTypeName} preset <b>{preset.PresetName}</b> added", NotificationType.Message);
            
            return preset;
        }

        /// <summary>
        /// Casts the object to T after the null check, so data of another type throws
        /// InvalidCastException before anything is changed.
        /// </summary>
        public async Task UpdatePreset<T>(IStudioPreset<T> preset, object presetData)
        {
            if (presetData is null)
                throw new ArgumentNullException("Preset data cannot be null");
            
            await UpdatePreset(preset, (T)presetData);
        }

        /// <summary>
        /// The preset's own data is updated before the backend call, so if UpdateRmpPreset throws,
        /// the local preset keeps the new data.
        /// </summary>
        public async Task UpdatePreset<T>(IStudioPreset<T> preset, T presetData)
        {
            if (presetData is null)
                throw new ArgumentNullException("Preset data cannot be null");
            
            // Any preset not derived from CustomPresetBase<T> is refused before its data is
            // touched.
            if (!(preset is CustomPresetBase<T>))
                throw new InvalidOperationException($"{preset.PresetName} ({preset.PresetType}) is not a custom preset and cannot be updated; is type {preset.GetType()}");

            preset.UpdatePresetData(presetData);
            await UpdateRmpPreset(preset);
            NotificationSystem.Log($"{preset.PresetTypeName} preset <b>{preset.PresetName}</b> updated", NotificationType.Message);
        }

        /// <summary>
        /// The preset must be found in its type's list; the backend record is flagged first, and
        /// the preset leaves the local list only once that call has succeeded.
        /// </summary>
        public async Task DeletePreset(IStudioPreset preset)
        {
            if (!_presets[preset.PresetType].Contains(preset))
                throw new InvalidOperationException($"Could not find preset {preset.PresetName} ({preset.PresetTypeName}) in the presets list");
            
            // Archive the preset in the backend
            await ArchiveRmpPreset(preset);
            
            _presets[preset.PresetType].Remove(preset);// Remove the preset from the list
            NotificationSystem.Log($"{preset.PresetTypeName} preset <b>{preset.PresetName}</b> deleted", NotificationType.Message);
        }

        /// <summary>
        /// Only presets with CanBeModified set are counted; a type missing from the dictionary
        /// throws KeyNotFoundException.
        /// </summary>
        public int GetCustomPresetsCount(StudioPresetType type)
        {
            if (!_presets.TryGetValue(type, out EventList<IStudioPreset> presets))
                throw new KeyNotFoundException($"Type {type} presets not found in the presets dictionary");
            
            return _presets[type].Where(x => x.CanBeModified).Count();
        }

        /// <summary>
        /// Reads the limit from the selected team's entitlements, or the default ones; the three
        /// named types are mapped and any other value throws.
        /// </summary>
        public int GetCustomPresetsLimit(StudioPresetType type) => type switch
        {
            StudioPresetType.ACTOR_PROFILE => _commercialManager.GetSelectedTeamEntitlementsOrDefault().ActorPresetsLimit,
            StudioPresetType.EXPORT_OPTIONS => _commercialManager.GetSelectedTeamEntitlementsOrDefault().ExportOptionsPresetsLimit,
            StudioPresetType.FACE_FILTERS => _commercialManager.GetSelectedTeamEntitlementsOrDefault().FaceFiltersPresetsLimit,
            _ => throw new NotImplementedException(type.ToString()),
        };

        public bool HasCustomPresets(StudioPresetType type) => GetCustomPresetsCount(type) > 0;

        public bool CanAddCustomPreset(StudioPresetType type) => !HasReachedCustomPresetsLimit(type);

        /// <summary>
        /// Example: a limit of 3 with 3 modifiable presets gives true; a limit of 0 gives true even
        /// with none, and HasCustomPresetsAccess reports that case as no access.
        /// </summary>
        public bool HasReachedCustomPresetsLimit(StudioPresetType type) => GetCustomPresetsCount(type) >= GetCustomPresetsLimit(type);

        public bool HasCustomPresetsAccess(StudioPresetType type) => GetCustomPresetsLimit(type) > 0;
        
        /// <summary>
        /// Builds a record for the selected team with a new GUID, creation and modification times
        /// from SyncingHelper, the logged-in user as creator and the data serialized with Json.NET;
        /// the caller gets the record returned by CreateTeamPreset, not the one built here.
        /// </summary>
        private async Task<RmpPreset> CreateRmpPreset<T>(RmpPresetType type, string presetName, T presetData)
        {
             // Create preset
            RmpPreset newPreset = await _teamAPI.CreateTeamPreset(_teamAPI.selectedTeamId, new RmpPreset
            {
                team_id = _teamAPI.selectedTeamId,
                preset_id = GuidFactory.GenerateUniqueGuidAsString(),
                PresetType = type,
                last_modified = SyncingHelper.GetUnixNow(),
                created_at = SyncingHelper.GetUnixNow(),
                created_by = _loginAPI.user.userId,
                name = presetName,
                preset_data = JsonConvert.SerializeObject(presetData),
            }, true);

            return newPreset;
        }

        /// <summary>
        /// Looks for the cached team record with the same preset_id; false leads the update and
        /// archive paths to throw InvalidOperationException.
        /// </summary>
        private bool TryGetRmpPreset(IStudioPreset preset, out RmpPreset rmpPreset)
        {
            rmpPreset = _teamAPI.teamData.teamPresets.Find(x => x.preset_id == preset.PresetId);
            return rmpPreset is not null;
        }

        /// <summary>
        /// Compares each record's type with the converted preset type; by default records with
        /// is_deleted set are left out, so archived presets are gone after the next load.
        /// </summary>
        private IEnumerable<RmpPreset> GetRmpPresets(StudioPresetType type, bool excludeDeleted = true)
        {
            return _teamAPI.teamData.teamPresets.Where(x => x.PresetType == type.ToRmpPresetType() && (!excludeDeleted || !x.is_deleted));
        }

        /// <summary>
        /// Changes the cached record itself (name, serialized data, modified time), so the cache
        /// already holds the new values when UpdateTeamPreset is called.
        /// </summary>
        private async Task UpdateRmpPreset<T>(IStudioPreset<T> preset)
        {
            if (!TryGetRmpPreset(preset, out RmpPreset rmpPreset))
                throw new InvalidOperationException($"{nameof(RmpPreset)} with {preset.PresetId} not found for team ID {_teamAPI.selectedTeamId}.");

            rmpPreset.name = preset.PresetName;
            rmpPreset.preset_data = JsonConvert.SerializeObject(preset.PresetData);
            rmpPreset.last_modified = SyncingHelper.GetUnixNow();

            // Update the preset by preset id (UUID)
            await _teamAPI.UpdateTeamPreset(_teamAPI.selectedTeamId, rmpPreset, true);
        }

        /// <summary>
        /// Sets is_deleted and the modified time on the cached record and sends it as an update, so
        /// the record stays on the backend while GetRmpPresets skips it.
        /// </summary>
        private async Task ArchiveRmpPreset(IStudioPreset preset)
        {
            if (!TryGetRmpPreset(preset, out RmpPreset rmpPreset))
                throw new InvalidOperationException($"{nameof(RmpPreset)} with {preset.PresetId} not found for team ID {_teamAPI.selectedTeamId}.");
            
            rmpPreset.is_deleted = true;
            rmpPreset.last_modified = SyncingHelper.GetUnixNow();

            // Update the preset by preset id (UUID)
            await _teamAPI.UpdateTeamPreset(_teamAPI.selectedTeamId, rmpPreset, true);
        }

        private async Task DeleteRmpPreset(IStudioPreset preset)
        {
            if (!TryGetRmpPreset(preset, out RmpPreset rmpPreset))
                throw new InvalidOperationException($"{nameof(RmpPreset)} with {preset.PresetId} not found for team ID {_teamAPI.selectedTeamId}.");
            
            // Delete the preset by preset id (UUID)
            await _teamAPI.DeleteTeamPreset(_teamAPI.selectedTeamId, rmpPreset.preset_id, true);
            
            // Log the deletion
            NotificationSystem.Log($"{preset.PresetTypeName} preset <b>{preset.PresetName}</b> deleted", NotificationType.Message);  
        }
    }
}
