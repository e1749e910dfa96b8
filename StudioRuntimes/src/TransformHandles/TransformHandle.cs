using Entities.Components;
using EntitiesUserFunctions;
using EntitiesUserFunctions.Interfaces;
using System;
using System.Numerics;

namespace StudioRuntimes.TransformHandles
{
    /// <summary>
    /// Base class for transformation handles. Provides commit and undo support
    /// When deriving from the class, the ICommandContinuousUpdate type for the generic parameter with lock the implementation to a specific command.
    /// This is recommended to enable undo support.
    /// </summary>
    /// <typeparam name="T">A command which implements ICommandContinuousUpdate. Transform commands should be preferred, but Retargeting commands can also be used, depending on the use case.</typeparam>
    public abstract class TransformHandle<T> : BaseHandle<Vector3>, ITransformHandle where T : ICommandContinuousUpdate
    {
        public TransformComponent TargetTransformComponent { get; }
                
        private readonly bool _isLocal;

        private readonly bool _addAKey;

        /// <summary>
        /// Null whenever no edit session is active. UpdateValue relies on Command having been
        /// created first.
        /// </summary>
        private ICommandContinuousUpdate _continuousUpdateCommand => Command as ICommandContinuousUpdate;

        public TransformHandle(IStudioCommandStack commandStack,TransformComponent transformComponent, bool isLocal, bool addAKey)
            : base(commandStack)
        {
            TargetTransformComponent = transformComponent ?? throw new ArgumentNullException(nameof(transformComponent));
            _isLocal = isLocal;
            _addAKey = addAKey;
        }

        public abstract override Vector3 GetCurrentValue();

        protected override void UpdateValue(Vector3 newValue) => _continuousUpdateCommand.Update(newValue);

        /// <summary>
        /// T is built by reflection. It must have a constructor taking (TransformComponent,
        /// Vector3, bool, bool), or creation fails at runtime.
        /// </summary>
        protected override ICommand CreateCommand(Vector3 originalValue) => (ICommandContinuousUpdate)Activator.CreateInstance(typeof(T), TargetTransformComponent, originalValue, _isLocal, _addAKey);
    }
}
