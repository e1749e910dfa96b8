/*
 * Turns a named exposed method into an undoable command. The four known humanoid method names each
 * map to a command built on the method's instance. Any other method runs at once, and the caller
 * gets null back.
 */
using Entities.ExposedDetails;
using Entities.ExposedDetails.Methods;
using EntityTypes;
using EntitiesUserFunctions;
using EntitiesUserFunctions.Commands.EntityExposedFunctions;
using Serilog;
using StudioRuntimes.FileAPI;

namespace StudioRuntimes.Managers
{
    public static class ExposedMethodManager
    {
        public static ICommand CreateMethodCommand(BaseExposedMethodContainer method)
        {
            switch (method.name)
            {
                case "SetAsReferencePose":
                    // Each named case casts the instance to `HumanoidComponent`, so an instance of
                    // another type throws `InvalidCastException` here.
                    return new SetAsReferencePoseCommand((Entities.Components.HumanoidComponent)method.GetInstance());
                
                case "AutoMapFromJalvorixConvention":
                    return new AutoMapFromConventionCommand(((Entities.Components.HumanoidComponent)method.GetInstance()), AutoMapFromConventionCommand.Convention.Jalvorix);
                
                case "AutoMapFromMotionLibraryConvention":
                    return new AutoMapFromConventionCommand(((Entities.Components.HumanoidComponent)method.GetInstance()), AutoMapFromConventionCommand.Convention.MotionLibrary);
                
                case "AutoMapFromHumanIKConvention":
                    return new AutoMapFromConventionCommand(((Entities.Components.HumanoidComponent)method.GetInstance()), AutoMapFromConventionCommand.Convention.HumanIK);
                
                default:
                    // Unknown names run immediately with no command to undo, so a null return
                    // means the work is already done.
                    method.Execute();
                    return null;
            }
        }
    }
}
