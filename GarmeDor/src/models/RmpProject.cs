/*
 * Project model built on the generic asset base, with its ID taken from project_id, a fixed name
 * that marks the sample project, and a factory from the project DTO.
 */
using System;
namespace GarmeDor.models
{
    public class RmpProject: RmpAssetBase<RmpProject>
    {
        public ValueObjects.ProjectId project_id { get; set; }

        public long thumbnail_last_modified { set; get; }

        public override string ID { get => project_id.Value; set => project_id = ValueObjects.ProjectId.FromString(value); }

        public const string SAMPLE_PROJECT_NAME = "My sample scenes";
        public const string DEFAULT_PROJECT_NAME = "My first project";
        public const string DEFAULT_USER_PROJECT_NAME = "{0}'s project";

        protected override void UpdateFromImpl(RmpProject value)
        {
            team_id = value.team_id;
            project_id = value.project_id;
            thumbnail_last_modified = value.thumbnail_last_modified;
        }

        /// <summary>
        /// Detection is by exact name match, so any project given this name counts as the sample
        /// and becomes non-modifiable.
        /// </summary>
        public bool IsSampleProject()
        {
            return name == SAMPLE_PROJECT_NAME;
        }

        public bool IsUserModifiable()
        {
            if (IsSampleProject())
                return false;
            return true;
        }

        /// <summary>
        /// Copies only project-level fields; the DTO's Scenes list is not carried over, and
        /// is_deleted is set directly so no delete event fires.
        /// </summary>
        public static RmpProject FromDTO(RmpProjectWithScenesDTO x)
        {
            if (x == null)
                throw new ArgumentNullException(nameof(x));
            return new RmpProject
            {
                team_id = x.TeamId,
                project_id = x.ProjectId,
                name = x.Name,
                operation = x.Operation,
                last_modified = x.LastModified,
                thumbnail_last_modified = x.ThumbnailLastModified,
                is_deleted = x.IsDeleted,
                created_at = x.CreatedAt,
                created_by = x.CreatedBy
            };
        }
    }
}
