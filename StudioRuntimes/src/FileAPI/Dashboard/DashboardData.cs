/*
 * Holds dashboard state: projects, scene lists keyed by project, and sample scenes. The dictionary
 * and sample list are skipped by Newtonsoft.Json, so PrepareToSerialize must run before
 * serializing for project scenes to appear in output. Clear leaves sampleScenes untouched.
 */
namespace StudioRuntimes.FileAPI.Dashboard {
    public class DashboardData {
        internal void PrepareToSerialize() {
            // Clearing first stops repeated calls from duplicating scenes. Projects A with 2
            // scenes and B with 1 yield 3 flat entries, without their project ids.
            projectScenesSerialized.Clear();
            foreach(var scenes in projectScenes.Values) {
                for(int i = 0; i < scenes.Count; ++i)
                    projectScenesSerialized.Add(scenes[i]);
            }
        }

        public void Clear() {
            projects.Clear();
            projectScenes.Clear();
            projectScenesSerialized.Clear();
        }

        public readonly global::Entities.Abstractions.Generics.EventList<global::GarmeDor.models.RmpProject> projects
            = new global::Entities.Abstractions.Generics.EventList<global::GarmeDor.models.RmpProject>();
        [global::Newtonsoft.Json.JsonIgnore]
        public readonly global::Entities.Abstractions.Generics.EventDictionary<global::GarmeDor.models.ValueObjects.ProjectId, global::Entities.Abstractions.Generics.EventList<global::GarmeDor.models.RmpScene>> projectScenes
            = new global::Entities.Abstractions.Generics.EventDictionary<global::GarmeDor.models.ValueObjects.ProjectId, global::Entities.Abstractions.Generics.EventList<global::GarmeDor.models.RmpScene>>();
        [global::Newtonsoft.Json.JsonIgnore]
        public readonly global::Entities.Abstractions.Generics.EventList<global::GarmeDor.models.RmpScene> sampleScenes
            = new global::Entities.Abstractions.Generics.EventList<global::GarmeDor.models.RmpScene>();

        /// <summary>
        /// Serialized because it is public and not ignored; stale until PrepareToSerialize runs.
        /// </summary>
        public readonly global::System.Collections.Generic.List<global::GarmeDor.models.RmpScene> projectScenesSerialized
            = new global::System.Collections.Generic.List<global::GarmeDor.models.RmpScene>();
    }
}
