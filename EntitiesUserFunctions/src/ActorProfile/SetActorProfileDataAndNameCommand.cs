/*
 * Bundles two steps for an actor entity: applying new profile data to its profile component, then
 * renaming the entity to the name carried in that data. Both child commands are built in the
 * constructor, so they capture the entity's state at that moment, and Do runs them in that order.
 */
using Entities;
using Entities.Components;
using EntitiesUserFunctions.Interfaces;

namespace EntitiesUserFunctions.Commands.ActorProfile
{
    public class SetActorProfileDataAndNameCommand : BundleCommands
    {
        private readonly RenameEntityCommand _renameEntityCommand;
        private readonly SetActorProfileDataCommand _setActorProfileDataCommand;

        public SetActorProfileDataAndNameCommand(Entity actorEntity, ActorProfileData newData)
        {
            _setActorProfileDataCommand =
                new SetActorProfileDataCommand(actorEntity.GetComponent<ActorProfileComponent>(), newData);
            _renameEntityCommand = new RenameEntityCommand(actorEntity, newData.Name);
        }

        protected override void Do()
        {
            Do(_setActorProfileDataCommand, addCommand:true);
            Do(_renameEntityCommand, addCommand:true);
        }
    }
}
