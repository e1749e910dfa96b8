/*
 * Builds post-process layers for the clips that are entered and computes them on a background
 * worker thread. EnterClip, UpdateBakedProcessLayers and LeaveClip edit sceneLayers under
 * _sceneLayersLock and set a modified flag. PostProcessStart signals the worker and starts a
 * thread when none is alive. Each run of the worker copies sceneLayers when the flag is set and
 * steps first-pass layers. It steps second-pass layers only in iterations where the first pass has
 * finished, and reports progress to an optional IProgress. After a run it releases _finishSignal,
 * and it exits and releases _exitSignal once isRunning is false or nothing is left to process.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Entities.Animation;
using Entities.Animation.ClipPlayer;
using Entities.Animation.Layers;
using Entities.Animation.Layers.PostProcess;
using Entities.Abstractions.Helper;
using Entities.Helper;
using EntityTypes;
using Serilog;

namespace Entities.Animator {
    public class PostProcessAnimatorController : IDisposable {

        private readonly ILogger _logger;

        /// <summary>
        /// Clears isRunning, then empties sceneLayers under the lock and sets the modified flag, so
        /// the worker's next cycle takes an empty snapshot and exits. It does not wait for the
        /// worker; WaitForExit or WaitForExitAsync do that.
        /// </summary>
        public void Dispose() {
            StopRunning();
            lock (_sceneLayersLock) { //lock sceneLayers access (Clear and Foreach run on different threads)
                sceneLayers.Clear();
                _areSceneLayersModified = true;
            }
        }

        #region POST PROCESS FIELDS

        /// <summary>
        /// PostProcessStart creates a new worker when this is null or no longer alive, and the loop
        /// sets it back to null under the lock as it exits.
        /// </summary>
        private Thread _solverThread = null;
        /// <summary>
        /// Wakes the worker between runs. It is set by PostProcessStart, by RestartAllLayers and by
        /// change requests that report a change; the worker also wakes after one second without it.
        /// </summary>
        private readonly AutoResetEvent _dataEvent = new AutoResetEvent(false);
        /// <summary>
        /// Replaced by a fresh zero-count semaphore when each run starts and released once when the
        /// run ends; WaitForFinishAsync awaits whichever instance is stored at the time of the
        /// call.
        /// </summary>
        private SemaphoreSlim _finishSignal = new SemaphoreSlim(0, 1);
        /// <summary>
        /// A count of 1 means no worker holds it. PostProcessStart takes the count and installs a
        /// zero-count instance before starting a thread, and the exiting worker releases that
        /// instance.
        /// </summary>
        private SemaphoreSlim _exitSignal = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Set under the lock whenever sceneLayers changes; the worker copies sceneLayers into
        /// _postProcessLayers and clears the flag.
        /// </summary>
        private bool _areSceneLayersModified = false;

        private readonly Object _sceneLayersLock = new Object();

        public bool isFirstPassInProgress { get; private set; } = false;
        public bool isSecondPassInProgress { get; private set; } = false;
        public bool isRunning { get; private set; } = false;
        private bool _isFirstEntry = true;

        private IProgress<float> _progressor = null;

        /// <summary>
        /// The worker's copy of sceneLayers, iterated without the lock so other threads can edit
        /// sceneLayers during a pass; ChangeRequest(AnimationClip) also reads it to reach
        /// second-pass layers.
        /// </summary>
        private List<BasePostProcessLayer> _postProcessLayers = new List<BasePostProcessLayer>();
        public readonly List<BasePostProcessLayer> sceneLayers = new List<BasePostProcessLayer>();
        public float progressFraction { get; private set; } = 0f;
        private readonly string _nameId = "";
        #endregion

        public PostProcessAnimatorController(ILogger logger) {
            _logger = logger.ForContext<PostProcessAnimatorController>();
            _isFirstEntry = true;
        }

        public PostProcessAnimatorController(string nameId) {
            _logger = Logger.GetLogger().ForContext<PostProcessAnimatorController>();
            _nameId = nameId;
            _isFirstEntry = true;
        }

        /// <summary>
        /// The progressor gets 0 when a run starts, periodic fractions during the run and 1 when it
        /// ends, all reported from the worker thread.
        /// </summary>
        public void ConnectProgressor(IProgress<float> progressor) {
            _progressor = progressor;
        }

        /// <summary>
        /// Returns false when the player has no clips. Otherwise it adds constraint-based layers
        /// and baked layers, then starts the worker and returns true if the shared modified flag is
        /// set. That flag stays set until the worker takes its next snapshot, so changes still
        /// pending from earlier calls also make this return true.
        /// </summary>
        public bool EnterClip(IClipPlayer clip) {

            if (!clip.HasClips())
                return false;

            lock (_sceneLayersLock) { //lock sceneLayers access (Clear and Foreach run on different threads)

                // Any registered layer bound to this clip, a baked one included, makes the whole
                // clip skip creation of constraint layers.
                foreach (var animClip in clip.GetClips()) {
                    // make sure clip is not already entered
                    if (sceneLayers.Find(e => e.animationClip == animClip) is BasePostProcessLayer postLayer) {
                        _logger.Warning("[PostProcessManager] clip " + clip.name + " is already entered");
                        continue;
                    }

                        foreach (BaseLayer layer in animClip.layers) {
                            //Look for the constraints
                            if (layer.action.GetFirstConstraintWithInterface<IPostProcessable>() is IPostProcessable postConstraint) {
                                //Create the appropriate layer post process and store it for computation
                                BasePostProcessLayer post = postConstraint.GetNewPostProcessLayer(animClip, layer, _logger);
                                // A layer that reports NotReady is discarded and not kept for a
                                // later retry.
                                if (post.GetStatus() != BasePostProcessLayer.ProcessStatus.NotReady) {
                                    sceneLayers.Add(post);
                                    _areSceneLayersModified = true;
                                }
                            }
                        }
                    
                }                
            }

            // Runs outside the lock above and takes the lock itself. Clips skipped as already
            // entered still get their baked layers checked.
            UpdateBakedProcessLayers(clip);

            if (_areSceneLayersModified) {
                PostProcessStart();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Adds a PostProcessFilterClip starting at TimeLong.zero for each
        /// BakedTimeActionInstanceLayer of an ActorClip that has none yet. The worker is started
        /// only when doTriggerStart is true and the modified flag is set.
        /// </summary>
        public void UpdateBakedProcessLayers(IClipPlayer clip, bool doTriggerStart = false) {

            lock (_sceneLayersLock) { //lock sceneLayers access (Clear and Foreach run on different threads)

                foreach (var animClip in clip.GetClips()) {
                    for (int layerIndex = 0, layersCount = animClip.layers.Count; layerIndex < layersCount; layerIndex++) {
                        var layer = animClip.layers[layerIndex];
                        // Index 0 is never wrapped: a clip with layers [baked, baked] gets a post
                        // layer for index 1 only.
                        if (layerIndex > 0 && layer is BakedTimeActionInstanceLayer && animClip is ActorClip actorClip) {

                            // make sure layer is not already added
                            if (sceneLayers.Find(e => CheckIfBakedLayerAlreadyAdded(e, animClip, animClip.layers[layerIndex])) == null) {
                                //Create the appropriate layer post process and store it for computation
                                BasePostProcessLayer post = new PostProcessFilterClip(_logger, animClip, animClip.layers[layerIndex], TimeLong.zero);

                                sceneLayers.Add(post);
                                _areSceneLayersModified = true;
                            }

                        }
                    }
                }
            }
            if (doTriggerStart) {
                if (_areSceneLayersModified) {
                    PostProcessStart();
                }
            }
                
        }

        /// <summary>
        /// Check if postLayer has the same bakedTargetLayer and is a BasePostProcessBakedClip. Used for checking repeated entries
        /// </summary>
        /// <param name="postLayer"></param>
        /// <param name="animClip"></param>
        /// <param name="bakedTargetLayer"></param>
        /// <returns></returns>
        private bool CheckIfBakedLayerAlreadyAdded(BasePostProcessLayer postLayer, AnimationClip animClip, BaseLayer bakedTargetLayer) {
            if (!(postLayer is BasePostProcessBakedClip bakedPostPLayer))
                return false;
            if (postLayer.animationClip != animClip)
                return false;
            if (bakedPostPLayer.bakedTargetLayer != bakedTargetLayer)
                return false;
            return true;
        }

        /// <summary>
        /// When no worker is alive, this first waits on _exitSignal, which blocks until a worker
        /// that has already left its loop releases it. That release happens outside the lock, so
        /// waiting here while holding the lock does not deadlock.
        /// </summary>
        private void PostProcessStart() {
            lock (_sceneLayersLock) {
                isRunning = true;
                _dataEvent.Set();
                if (_solverThread == null || !_solverThread.IsAlive) {
                    _exitSignal.Wait();
                    // The new zero-count instance is the one the new worker releases on exit, and
                    // the one WaitForExit blocks on in the meantime.
                    _exitSignal = new SemaphoreSlim(0, 1);
                    _solverThread = new Thread(() => {
                        PostProcessLoop();
                    });
                    _solverThread.IsBackground = true;
                    _solverThread.Start();
                }
            }

        }

        /// <summary>
        /// Removes every post layer found for each clip.
        /// </summary>
        public void LeaveClip(IClipPlayer clip) {
            // FindAll returns a separate list, so removing from sceneLayers inside the loop is
            // allowed. The worker is not signalled; it sees the modified flag on its next cycle,
            // at most after the one-second wait.
            lock(_sceneLayersLock) { //lock sceneLayers access (Clear and Foreach run on different threads)
                foreach (AnimationClip animationClip in clip.GetClips()) {
                    foreach (BasePostProcessLayer postLayer in sceneLayers.FindAll(e => e.animationClip == animationClip)) {
                        postLayer.ClearClipReferences();
                        sceneLayers.Remove(postLayer);
                        _areSceneLayersModified = true;
                    }
                }
            }
        }

        /// <summary>
        /// Clears all layers and isRunning. If a worker is alive, it then awaits the end of the
        /// worker's current run, not the worker's exit.
        /// </summary>
        public async Task LeaveAllClips() {
            lock (_sceneLayersLock) { //lock sceneLayers access (Clear and Foreach run on different threads)
                sceneLayers.Clear();
                _areSceneLayersModified = true;
            }

            isRunning = false;
            if (_solverThread != null && _solverThread.IsAlive)
                await WaitForFinishAsync();
        }

        /// <summary>
        /// Forwards the time to every registered layer on the caller's thread, without waking the
        /// worker.
        /// </summary>
        public void CurrentTimeChanged(TimeLong currentTime, bool isPlaying) {
            foreach (BasePostProcessLayer layer in sceneLayers) {
                layer.CurrentTimeChanged(currentTime, isPlaying);
            }
        }

        public void RestartAllLayers() {
            foreach (BasePostProcessLayer layer in sceneLayers) {
                layer.Restart();
            }
            _dataEvent.Set(); //trigger worker thread
        }

        /// <summary>
        /// Accepts only the exact registered instance; any other instance logs a warning with its
        /// guid. The worker is woken only when the layer reports a change.
        /// </summary>
        public void ChangeRequest(BasePostProcessLayer postProcessLayer, TimeRangeLong changeTimeRange, bool inClipSpace = false) {
            if(sceneLayers.Find(e => e == postProcessLayer) is BasePostProcessLayer postLayer) {
                if (postLayer.ChangeRequest(changeTimeRange, inClipSpace)) { //If there was a change
                    _dataEvent.Set(); //trigger worker thread
                }
            } else {
                _logger.Warning(string.Format("[ChangeRequest] requested post process locomotion layer {0} is not registered", postProcessLayer.guid));
            }
        }

        /// <summary>
        /// Uses the first registered layer found for the clip and ignores unknown clips without a
        /// warning. A changed first-pass layer also forwards the same range to every non-first-pass
        /// layer in the worker's snapshot.
        /// </summary>
        public void ChangeRequest(AnimationClip animationClip, TimeRangeLong changeTimeRange, bool inClipSpace = false) {
            if (sceneLayers.Find(e => e.animationClip == animationClip) is BasePostProcessLayer postLayer) {
                if (postLayer.ChangeRequest(changeTimeRange, inClipSpace)) { //If there was a change
                    if(postLayer.layerPass == BasePostProcessLayer.LayerPass.FIRST) {
                        //Trigger all other dependent layers (2nd pass)
                        foreach (BasePostProcessLayer l in _postProcessLayers) {
                            if (l.layerPass == BasePostProcessLayer.LayerPass.FIRST)
                                continue; //First Pass is independent
                            l.ChangeRequest(changeTimeRange, inClipSpace);
                        }
                    }
                    _dataEvent.Set(); //trigger worker thread
                }
            }
        }

        /// <summary>
        /// Sends the change to every registered layer whose _sourceLayers contain the given layer,
        /// and wakes the worker once if any of them changed.
        /// </summary>
        public void ChangeRequest(BaseLayer layer, TimeRangeLong changeTimeRange, bool inClipSpace = false) {
            //Find all PostProcess layers child to layer, change request all of them
            List<BasePostProcessLayer> postLayers = sceneLayers.FindAll(e => e._sourceLayers.Find(l => l == layer) != null);

            bool changes = false;
            foreach (BasePostProcessLayer postLayer in postLayers) {
                if (postLayer.ChangeRequest(changeTimeRange, inClipSpace))
                    changes = true; //at least one post processs layer changed
            }

            if (changes) { //If there was a change
                _dataEvent.Set(); //trigger worker thread
            }
        }

        /// <summary>
        /// Each outer cycle is one run. The worker waits, then alternates first- and second-pass
        /// steps until neither reports more work, reports completion, and decides whether to exit.
        /// </summary>
        private void PostProcessLoop()
        {
            while (true) {
                _isFirstEntry = false;

                // A timeout also starts a run, so modifications made without a signal are picked
                // up within about a second. Reset drops a signal that was set after the wait
                // returned, because the run that follows covers it.
                _dataEvent.WaitOne(1000);
                _dataEvent.Reset();

                isFirstPassInProgress = true;
                isSecondPassInProgress = true;
                progressFraction = 0f;
                _progressor?.Report(progressFraction);
                _finishSignal = new SemaphoreSlim(0, 1);
                while (isFirstPassInProgress || isSecondPassInProgress) {
                    int totalFrames = 0;
                    int currentFrame = 0;

                    // Treated as finished until a first-pass layer's step reports more work.
                    isFirstPassInProgress = false;

                    for (int s = 0; s < _postProcessLayers.Count; s++) {
                        BasePostProcessLayer layer = _postProcessLayers[s];
                        if (layer.layerPass != BasePostProcessLayer.LayerPass.FIRST)
                            continue;

                        layer._frameTimeTracker.Start();
                        if(layer.RunMainPostProcessLoop()) {
                            isFirstPassInProgress = true;
                            layer._frameTimeTracker.Stop();
                        }

                        totalFrames += layer.totalFrames; 
                        currentFrame += layer.currentFrame;
                    }

                    // The snapshot is refreshed after a first-pass step, so layers added or
                    // removed mid-run take part from the next iteration. Forcing another cycle
                    // gives new layers at least one first-pass step. A new worker starts with an
                    // empty list and gets its layers here.
                    if (_areSceneLayersModified) {
                        lock (_sceneLayersLock) { //lock sceneLayers access (Clear and Foreach run on different threads)
                            _postProcessLayers = new List<BasePostProcessLayer>(sceneLayers);
                            _areSceneLayersModified = false;
                        }
                        isFirstPassInProgress = true; //needs at least one more cycle
                    } else if (totalFrames == 0) {
                        isFirstPassInProgress = false;
                    }

                    //Report progress
                    if (isFirstPassInProgress) { //first pass in progress..
                        // The +1 keeps the denominator non-zero and the fraction below 1: 50 of
                        // 100 frames gives 50/101, about 0.495.
                        progressFraction = (float)currentFrame / (float)(totalFrames + 1);
                        // Reports only when the summed frame is a multiple of 10, such as 0, 10 or
                        // 20.
                        if(currentFrame%10==0) { //dont report all the time
                            _progressor?.Report(progressFraction);
                        }
                    } else {
                        // Each second-pass layer takes one step per iteration, and only in
                        // iterations where the first pass has finished.
                        isSecondPassInProgress = false;

                        for (int s = 0; s < _postProcessLayers.Count; s++) {
                            BasePostProcessLayer layer = _postProcessLayers[s];
                            if (layer.layerPass != BasePostProcessLayer.LayerPass.SECOND)
                                continue;

                            layer._frameTimeTracker.Start();
                            if(layer.RunMainPostProcessLoop()) {
                                isSecondPassInProgress = true;
                                layer._frameTimeTracker.Stop();
                            }

                            // The totals now hold first- and second-pass frames together: a first
                            // pass at 100/100 plus a second pass at 20/100 gives 120/201, about
                            // 0.597.
                            totalFrames += layer.totalFrames;
                            currentFrame += layer.currentFrame;
                        }
                        if (totalFrames == 0)
                            isSecondPassInProgress = false;

                        //report 2nd part as a continuation (arbitrarily assume first pass is done already)
                        progressFraction = (float)currentFrame / (float)(totalFrames + 1);
                        if (currentFrame % 10 == 0) { //dont report all the time
                            _progressor?.Report(progressFraction);
                        }
                    }
                }

                progressFraction = 1f;
                _progressor?.Report(progressFraction);

                _finishSignal.Release();

                lock (_sceneLayersLock) {
                    // The worker stops when isRunning was cleared elsewhere, or when no change is
                    // pending and its snapshot is empty.
                    if (!_areSceneLayersModified && _postProcessLayers.Count == 0) {
                        //If no more post processing is necessary
                        isRunning = false;
                    }
                    if (!isRunning) {
                        // Cleared inside the lock because the thread still reports IsAlive until
                        // it ends. Without this, a PostProcessStart arriving now would skip
                        // starting a thread and rely on a worker that is about to exit.
                        if (_solverThread == Thread.CurrentThread)
                            _solverThread = null;
                        break;
                    }
                }
            }
            // Released after the lock is left, so a PostProcessStart blocked on _exitSignal while
            // holding the lock can continue.
            _exitSignal.Release();
        }

        /// <summary>
        /// Stops running this controller
        /// </summary>
        public void StopRunning() {
            // Only clears the flag. The worker exits after its current run, and may first wait up
            // to one second for a signal.
            isRunning = false;
        }

        /// <summary>
        /// Asynchronously waits for the current post process run to finish
        /// </summary>
        /// <returns></returns>
        public async Task WaitForFinishAsync() {
            // The semaphore is released once per run, so only one waiter is freed per run.
            await _finishSignal.WaitAsync();
        }

        /// <summary>
        /// Blocks until no worker holds the exit semaphore, then gives the count back so later
        /// waiters and PostProcessStart can take it.
        /// </summary>
        public void WaitForExit() {
            _exitSignal.Wait();
            _exitSignal.Release();
        }

        /// <summary>
        /// Asynchronously waits for the post process worker to exit
        /// </summary>
        /// <returns></returns>
        public async Task WaitForExitAsync() {
            await _exitSignal.WaitAsync();
            _exitSignal.Release();
        }

        /// <summary>
        /// Returns false with zero counts when the controller is not running or no layer is
        /// registered for the clip. Otherwise it reports the frame counts of the first matching
        /// layer.
        /// </summary>
        public bool GetProcessingStats(AnimationClip clip, out int currentFrame, out int totalFrames) {
            if (!isRunning) {
                currentFrame = 0; totalFrames = 0; return false;
            }

            if(sceneLayers.Find(e => e.animationClip == clip) is BasePostProcessLayer postLayer) {
                currentFrame = postLayer.currentFrame;
                totalFrames = postLayer.totalFrames;
                return true;
            } else {
                currentFrame = 0; totalFrames = 0; return false;
            }
        }
    }
}
