/*
 * Rewrites the foot lock curves of a layer's main target through
 * NewtonComponent.CopyFootLocksCurves and restores them on undo, keeping the earlier keys in two
 * private curves. Do first copies the current curves into that storage and then calls
 * CopyFootLocksCurves again with no storage curves. Redo repeats only that second call, and Undo
 * writes the stored curves back. After each step, the left and right isLocked curves are read from
 * the action and packed into doValues or undoValues. All three steps return false when the layer
 * has no main-target NewtonComponent or its action is not a TimeAction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Entities;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.AnimXCurves;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Connection;
using EntityTypes;

namespace EntitiesUserFunctions.Commands {
	public class LocomotionFootlocksRevertCommand : ICommand {
		private BaseLayer layer;
		/// <summary>
		/// Filled only by the first call in Do and read back by Undo. Redo never refreshes them, so
		/// every Undo restores the state captured when Do first ran.
		/// </summary>
		private FloatCurve[] storageCurves = new FloatCurve[2];

		public string doPath { get; private set; }
		public object[] doValues { get; private set; }
		public string undoPath { get; private set; }
		public object[] undoValues { get; private set; }

		public LocomotionFootlocksRevertCommand(BaseLayer layer) {
			this.layer = layer == null ? throw new ArgumentNullException(nameof(layer)) : layer;

			storageCurves[0] = new FloatCurve(0, CurveKeyType.Float, TimeLong.zero, 100.0, false);
			storageCurves[1] = new FloatCurve(0, CurveKeyType.Float, TimeLong.zero, 100.0, false);

			// Both paths get the same prefix string. The values arrays hold the alternating path
			// and payload entries built by CreateBundledCommandsForFootCurves.
			this.doPath = this.undoPath = "MultiplePropertiesPrefix";
		}

		public bool Do() {
			if (!layer.TryGetMainTargetEntityComponent(out NewtonComponent newtonComponent)) return false;

			if (!(layer.action is TimeAction timeAction)) return false;

			// This capture has to come before the next call, which changes the lock curves. In the
			// other order the storage would hold the already changed curves, and Undo would have
			// nothing earlier to restore.
			newtonComponent.CopyFootLocksCurves(timeAction, false, false, storageCurves[0], storageCurves[1]);
			newtonComponent.CopyFootLocksCurves(timeAction, true, true);

			this.doValues = CreateBundledCommandsForFootCurves(newtonComponent, timeAction).ToArray();

			return true;
		}

		public bool Redo() {
			if (!layer.TryGetMainTargetEntityComponent(out NewtonComponent newtonComponent)) return false;

			if (!(layer.action is TimeAction timeAction)) return false;

			newtonComponent.CopyFootLocksCurves(timeAction, true, true);

			this.doValues = CreateBundledCommandsForFootCurves(newtonComponent, timeAction).ToArray();

			return true;
		}

		public bool Undo() {
			if (!layer.TryGetMainTargetEntityComponent(out NewtonComponent newtonComponent)) return false;

			if (!(layer.action is TimeAction timeAction)) return false;

			// The stored curves are passed back in, so Undo depends on Do having filled them.
			newtonComponent.CopyFootLocksCurves(timeAction, true, false, storageCurves[0], storageCurves[1]);

			this.undoValues = CreateBundledCommandsForFootCurves(newtonComponent, timeAction).ToArray();

			return true;
		}

		/// <summary>
		/// Resolves the property paths of the left and right analyzers' isLocked values and returns
		/// four entries. For each foot there is a ClearAndAddKeys_FCURVE path, then an array of
		/// that curve's path and its key infos. Both curves then raise a change request at time
		/// zero.
		/// </summary>
		private List<object> CreateBundledCommandsForFootCurves(NewtonComponent newtonComponent, TimeAction timeAction) {
			string[] curvesPaths = new string[]
			{
				newtonComponent.animatableComponent.GetPathForPropertyInComponent(newtonComponent.footGaitAnalyzerComponent.LeftFootAnalyzer, "isLocked").ToString(),
				newtonComponent.animatableComponent.GetPathForPropertyInComponent(newtonComponent.footGaitAnalyzerComponent.RightFootAnalyzer, "isLocked").ToString()
			};

			List<object> bundledCommands = new List<object>();

			FloatCurve leftFootLockFCurve = CopyCurveToCommand(bundledCommands, timeAction, curvesPaths[0]);
			FloatCurve rightFootLockFCurve = CopyCurveToCommand(bundledCommands, timeAction, curvesPaths[1]);

			leftFootLockFCurve.RaiseChangeRequested(TimeLong.zero);
			rightFootLockFCurve.RaiseChangeRequested(TimeLong.zero);

			return bundledCommands;
		}

		private FloatCurve CopyCurveToCommand(List<object> bundledCommands, TimeAction timeAction, string curvePath) {
			FloatCurve lFootLock = timeAction.GetFCurve("*MainTarget*", curvePath) as FloatCurve;
			bundledCommands.Add(SerializedPropertyChange.BuildPath(new string[] { timeAction.TotalPath, "ClearAndAddKeys_FCURVE" }));

			// The array is sized to keyCount, so GetKeyInfos fills every key from index 0, and a
			// curve without keys gives an empty array. If the action holds no FloatCurve at the
			// path, the as cast gives null and this line throws NullReferenceException.
			KeyInfo[] infos = new KeyInfo[lFootLock.keyCount];
			lFootLock.GetKeyInfos(0, lFootLock.keyCount, infos);

			bundledCommands.Add(new object[] {
				lFootLock.path,
				infos
			});

			return lFootLock;
		}
	}
}
