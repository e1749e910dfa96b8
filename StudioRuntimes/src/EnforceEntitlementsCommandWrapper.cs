/*
 * Decorates a command so it runs only while an entitlement check passes. When the check fails, the
 * wrapped command is not called; a warning naming the command goes to the notification system and
 * a SubscriptionPlanIsRestrictingThis response is returned.
 */
using System;
using System.Threading.Tasks;
using Entities.Persistence.Notifications;
using EntityTypes.CommandApiTypes;
using StudioRuntimes.CommandAPI.Commands;

namespace StudioRuntimes
{
    public class EnforceEntitlementsCommandWrapper : CommandAPIGenericCommand
    {
        private readonly string _commandName;
        private readonly CommandAPIGenericCommand _wrappedCommand;
        private readonly Func<bool> _isAllowedFunc;
        private readonly INotificationSystem _notificationSystem;

        public EnforceEntitlementsCommandWrapper(string commandName, CommandAPIGenericCommand wrappedCommand, Func<bool> isAllowedFunc, INotificationSystem notificationSystem)
        {
            _commandName = commandName;
            _wrappedCommand = wrappedCommand ?? throw new ArgumentNullException(nameof(wrappedCommand));
            _isAllowedFunc = isAllowedFunc ?? throw new ArgumentNullException(nameof(isAllowedFunc));
            _notificationSystem = notificationSystem;
        }
        
        public override async Task<ResponseMessage> ExecuteCommand(string message)
        {
            // The check is evaluated on every execution, so a plan change takes effect on the next
            // call without rebuilding the wrapper.
            if (_isAllowedFunc())
            {
                return await _wrappedCommand.ExecuteCommand(message);
            }
            
            _notificationSystem.Log($"Current active team's subscription plan does not have access to the <b>{_commandName}</b> command", NotificationType.Warning, null, null, false, true);
            return ResponseMessage.Create(CommandApiResponseCodes.SubscriptionPlanIsRestrictingThis);
        }
    }
}
