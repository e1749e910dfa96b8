using System;
using System.Xml.Serialization;
using Entities;
using EntityMathematics;
using Entities.Animation;
using System.Numerics;
using EntityTypes;
using Entities.Animation.Layers;
using Entities.Persistence;
using Entities.Animation.TimeTransform;
using Entities.Helper;
using Entities.Connection;
using Entities.Animation.ClipPlayer;
using Entities.Animation.Actions;
using Entities.Animation.Constraints;
using Entities.Components;
using Entities.Components.Animation;
using Entities.ExposedDetails;

namespace EntitiesUserFunctions.Commands
{
    /// <summary>
    /// Command for altering the Snap Height on a Snap Spacing change to counter-act pop behavior.
    /// </summary>
    /// <seealso cref="EntitiesUserFunctions.ICommand" />
	public class SetSnapSpacingCommand : ICommand
	{
        #region Fields

        private readonly IActorClip _clip;

        /// <summary>
        /// The target time action our Newton component belongs to
        /// </summary>
        private readonly TimeAction _action;

        /// <summary>
        /// The target Newton component
        /// </summary>
        private readonly NewtonComponent _newtonComponent;

        /// <summary>
        /// The current snap height that we are about to alter
        /// </summary>
        private float _snapHeightValue;

        /// <summary>
        /// The original snap height value we need for undoing
        /// </summary>
		private readonly float _prevSnapHeightValue;
            
        #endregion Fields

        #region Public Properties

        /// <summary>
        /// Do path
        /// </summary>
        public string doPath { get; private set; }
        
        /// <summary>
        /// Undo path
        /// </summary>
        public string undoPath { get; private set; }

        /// <summary>
        /// Do values
        /// </summary>
        public object[] doValues { get; private set; }

        /// <summary>
        /// Undo values
        /// </summary>
        public object[] undoValues { get; private set; }
        
        #endregion Public Properties

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public SetSnapSpacingCommand(IActorClip clip, float snapspacingValue)
		{
			_clip = clip ?? throw new ArgumentNullException(nameof(clip));
            // When there is no body layer or its action is not a TimeAction, _action is null and
            // reading its guid below throws.
            _action = clip.GetBodyLayer()?.action as TimeAction;
            _newtonComponent = clip.GetMainTargetNewton();
            _snapHeightValue = snapspacingValue;
			// The stored previous value is the current snap spacing, and Undo feeds it back
			// through the same setter that also adjusts step height.
			_prevSnapHeightValue = _newtonComponent.locomotionComponent.SnapSpacing;

            doPath = SerializedPropertyChange.BuildPath(new[] { _newtonComponent.locomotionComponent.TotalPath, "SnapSpacing_ChangeStepHeight" });

            doValues = new object[] { _snapHeightValue, new World.ActionGuid(_action.guid)};

            undoPath = doPath;

            undoValues = new object[] { _prevSnapHeightValue, new World.ActionGuid(_action.guid)};
		}

        #endregion

        #region Command Functions

        /// <summary>
        /// Do
        /// </summary>
        /// <returns></returns>
        public bool Do()
		{
		    _newtonComponent.locomotionComponent.ChangeSnapSpacingSetHeight(_snapHeightValue, _action);
		    _clip.RaiseChangeRequested();
		    return true;
		}
        
        /// <summary>
        /// Applies a new value while a drag is in progress and keeps the sync value in step, but
        /// leaves the undo value at the spacing from construction.
        /// </summary>
        public void Move(float newValue)
        {
            _snapHeightValue = newValue;
            Do();
            doValues[0] = _snapHeightValue;
        }

        /// <summary>
        /// Redo
        /// </summary>
        /// <returns></returns>
		public bool Redo() => Do();

        /// <summary>
        /// Undo
        /// </summary>
        /// <returns></returns>
        public bool Undo()
		{
			
			_newtonComponent.locomotionComponent.ChangeSnapSpacingSetHeight(_prevSnapHeightValue, _action);
			_clip.RaiseChangeRequested();
			return true;
		}

        #endregion Command Functions
	}
}
