using System.Numerics;
using Entities;
using Entities.Components;
using Entities.Connection;
using Entities.ExposedDetails;
using Entities.Persistence;
using Entities.Pipeline;
using Xunit;

namespace Program.Tests.EntitiesCore
{
    public class ChangeTests
    {
        [Fact]
        public void ExposedDetailOfComponentSetsItsValue()
        {
            World world = EntityFactory.LoadNewtonWorld();
            var transform = world.RootEntities[0].GetComponent<TransformComponent>();
            var exposed = ExposedPropertyFactory.GetProperties(transform, world);

            var detail = exposed.FindDetail(nameof(TransformComponent.localPosition));
            detail.SetValue(new Vector3(1, 2, 3));
            Assert.Equal(new Vector3(1, 2, 3), transform.localPosition);
            Assert.Equal(new Vector3(1, 2, 3), detail.GetValue());
        }

        [Fact]
        public void SerializedChangesApplyToWorld()
        {
            World world = EntityFactory.LoadNewtonWorld();
            Entity root = world.RootEntities[0];
            var transform = root.GetComponent<TransformComponent>();

            string path = ExposedPropertyFactory.BuildUniquePropertyTargetPath(transform, nameof(TransformComponent.localPosition));
            Assert.True(world.ApplyChange(new SerializedPropertyChange(path, new Vector3(0, 5, 0))));
            Assert.Equal(new Vector3(0, 5, 0), transform.localPosition);

            string rename = SerializedPropertyChange.BuildPath(SerializedPropertyChange.ENTITY_PREFIX, root.guid.ToString(), Entity.NAME_SYNC_KEY);
            Assert.True(world.ApplyChange(new SerializedPropertyChange(rename, "Renamed")));
            Assert.Equal("Renamed", root.name);
        }
    }
}
