/*
 * Command whose value can be changed repeatedly after creation through Update.
 */
namespace EntitiesUserFunctions.Interfaces
{
    public interface ICommandContinuousUpdate : ICommand
    {
        bool Update(object newValue, bool updateNewValue = true);
    }
}
