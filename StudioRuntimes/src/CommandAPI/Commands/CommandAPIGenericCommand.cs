using System;
using System.Threading.Tasks;

using EntityTypes.CommandApiTypes;

using Entities.Persistence;
using Entities.Persistence.Serializer;
using Entities.Animator;

namespace StudioRuntimes.CommandAPI.Commands
{
	/// <summary>
	/// Base class for a command, forcing the definition of specific methods
	/// </summary>
	public abstract class CommandAPIGenericCommand : IDisposable
	{
		/// <summary>
		/// Executes the command body and request a response message
		/// </summary>
		public abstract Task<ResponseMessage> ExecuteCommand(string message);

		// Test things
		protected World? testWorld { get; private protected set; }
		/// <summary>
		/// Set by the test constructors of subclasses; the production paths read the scene.
		/// </summary>
		protected WorldAnimatorController TestAnimatorController { get; private protected set; }

		/// <summary>
		/// Converts string message to an usable class input of the specific method
		/// </summary>
		protected static CommandApiResponseCodes ConvertMessageToInput<T>(out T input, string message) where T : class, new()
		{
			// Do we really need to deserialize?
			if (string.IsNullOrWhiteSpace(message))
			{
				input = new();
				return CommandApiResponseCodes.NoParameters;
			}

			// Will probably trigger exception if content type does not match
			try
			{
				var serializer = new JsonDataSerializer();
				// Any deserialization failure becomes IncorrectParameters with a default input,
				// not an exception.
				input = serializer.FromJsonString<T>(message);
			}
			catch (Exception)
			{
				input = new();
				return CommandApiResponseCodes.IncorrectParameters;
			}

			// Correct content detected
			return CommandApiResponseCodes.NoError;
		}

		/// <summary>
		/// No-op by default; RemoveCommand calls it on the command being removed.
		/// </summary>
		public virtual void Dispose() { }
	}
}
