/*
 * Drives playback and recording time for a World from clock ticks. On each IClock tick,
 * currentTime advances. While recording it follows the stopwatch; while playing it moves by the
 * tick delta times the speed multiplier and is wrapped or clamped to the active clip's play range.
 * The world is then played back at that time, raising onWorldUpdated and, when time or play state
 * changed, onTimeUpdated. The GoTo and play-control methods set time and state directly and raise
 * OnInteraction unless IsInteractionSilent is set.
 */
using Entities.Animation.ClipPlayer;
using Entities.Helper;
using Entities.Helper.Clock;
using Entities.Persistence;
using EntityMathematics;
using EntityTypes;
using Serilog;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Logger = Entities.Abstractions.Helper.Logger;

namespace Entities.Animator
{
    public class WorldAnimatorController : IDisposable
    {
        /// <summary>
        /// Static and shared by all instances: the _logger property reads and writes this field, so
        /// each constructor call replaces the logger for every controller.
        /// </summary>
        private static ILogger s_logger;

        public event EventHandler onTimeChange;
        public event EventHandler<TimeUpdateEventArgs> onTimeUpdated;
        public event EventHandler onWorldUpdated;
        public event EventHandler<float> onPlaybackSpeedMultiplierChanged;
        public event EventHandler<TimeUpdateEventArgs> OnInteraction; //user moved the current time

        /// <summary>
        /// Suppresses OnInteraction from GoTo, GoToFrame, Play, TogglePlay and Pause, and so also
        /// from the frame-stepping methods built on them.
        /// </summary>
        public bool IsInteractionSilent { get; set; } = false;

        public World world { get; private set; } = null;

        public TimeFrameRate timeFrameRate { get; private set; } = new TimeFrameRate(TimeFrameRateMode.MODE_FPS, 100.0);

        /// <summary>
        /// When set before construction, the parameterless and World constructors use an AsyncClock
        /// instead of a ThreadClock. Only the World constructor subscribes to and starts the clock;
        /// for the parameterless one that is left to SetClock.
        /// </summary>
        public static bool ForceSingleThread { get; set; } = false;

        public bool isPlaying { get; private set; } = false;
        public bool isRecording { get; private set; } = false;
        public bool isLooping { get; private set; } = true;
        /// <summary>
        /// When true, ticks update the world even while playback is paused.
        /// </summary>
        public bool isIdlingUpdate { get; set; } = true;

        public float normalizedTime { get; private set; } = 0;
        public TimeLong currentTime { get; private set; }

        public TimeLong minTime {
            get {
                if (world != null && world.TryGetActiveClip(out IClipPlayer clip))
                    return clip.GetPlayRangeStartTime();
                else
                    return TimeLong.zero;
            }
            // Raises onTimeChange even when there is no world or clip to change.
            set {
                if (world != null && world.TryGetActiveClip(out IClipPlayer clip) && clip.HasClips()) {
                    clip.GetFirstValidClip().playRange.SetStart(value);
                }
                onTimeChange?.Invoke(this, EventArgs.Empty);
            }
        }

        public TimeLong maxTime {
            // While recording, maxTime follows currentTime, so the range grows with the recording.
            // Without a world or an active clip it defaults to 15 seconds.
            get {
                if (isRecording)
                    return currentTime;

                if (world != null && world.TryGetActiveClip(out IClipPlayer clip))
                    return clip.GetPlayRangeEndTime();
                else
                    return new TimeLong(15.0);
            }
            set {
                if (world != null && world.TryGetActiveClip(out IClipPlayer clip) && clip.HasClips()) {
                    clip.GetFirstValidClip().playRange.SetEnd(value);
                }
                onTimeChange?.Invoke(this, EventArgs.Empty);
            }
        }

        public float timeDuration {
             // Returns float.Epsilon, the smallest positive float, instead of zero when there is
             // no world or active clip.
             get => world == null || !world.TryGetActiveClip(out IClipPlayer clip) ? float.Epsilon : clip.GetDuration();
        }

        internal float duration {
            get => world == null || !world.TryGetActiveClip(out IClipPlayer clip) ? float.Epsilon : clip.GetLayersDuration();
        }

        public float PlaybackSpeedMultiplier { 
            get => _clock.playbackSpeedMultiplier; 
            set{
                // A value that is not in s_allowedSpeedMultipliers snaps to the nearest allowed
                // one. Aggregate keeps the earlier candidate only when it is strictly closer, so
                // ties go to the larger value: 3 becomes 4, 1.4 becomes 1, and anything at or
                // below 0.0625 becomes 0.0625.
                _clock.playbackSpeedMultiplier = s_allowedSpeedMultipliers.Contains(value) ? value : s_allowedSpeedMultipliers.Aggregate((x,y) => Math.Abs(x-value) < Math.Abs(y - value) ? x : y);
                onPlaybackSpeedMultiplierChanged?.Invoke(this, _clock.playbackSpeedMultiplier);
            }
        }

        IClock _clock = new ThreadClock();
        /// <summary>
        /// A Stopwatch timestamp taken when recording starts, counted in Stopwatch.Frequency units.
        /// </summary>
        long _startRecordingSystemTime = 0;
        TimeLong _startRecordingLocalTime = TimeLong.zero;

        ILogger _logger { get => s_logger; set => s_logger = value; }

        TimeLong _lastTime = TimeLong.maxTime;
        bool _lastIsPlaying = false;
        public static readonly float[] s_allowedSpeedMultipliers = new float[] { 0.0625f, 0.125f, 0.25f, 0.5f, 1f, 2f, 4f, 8f, 16f };
        public const float PLAYBACK_SPEED_DEFAULT = 1f; //should be in the allowedValuesList

        public WorldAnimatorController(ILogger logger) {
            _logger = logger;
        }

        /// <summary>
        /// The world is still null here, so the minTime and maxTime assignments change no clip and
        /// only raise onTimeChange.
        /// </summary>
        public WorldAnimatorController() : this(Logger.GetLogger<WorldAnimatorController>()) {
            minTime = TimeLong.zero;
            maxTime = new TimeLong(15.0);

            if (ForceSingleThread)
                _clock = new AsyncClock();

            PlaybackSpeedMultiplier = PLAYBACK_SPEED_DEFAULT;

        }

        /// <summary>
        /// SetWorld runs before the clock starts, so the first tick already sees the world.
        /// </summary>
        public WorldAnimatorController(World world, bool setMinMaxToWholeRecording = true) : this(Logger.GetLogger<WorldAnimatorController>()) {
            SetWorld(world, setMinMaxToWholeRecording);

            if (ForceSingleThread)
                _clock = new AsyncClock();

            _clock.onClockTick += OnClockTick;
            _clock.Initialize(60f);
            _clock.Start();

            PlaybackSpeedMultiplier = PLAYBACK_SPEED_DEFAULT;
        }

        public void SetWorld(World world, bool setMinMaxToWholeRecording = true) {
            this.world = world;
            if(setMinMaxToWholeRecording)
                SetMinMaxToWholeRecording();
        }

        /// <summary>
        /// Sets every clip of the active player to play over its layers' full range; it does
        /// nothing without a world or active clip.
        /// </summary>
        internal void SetMinMaxToWholeRecording() {
            if (world == null || !world.TryGetActiveClip(out IClipPlayer clip)) //doesn't exist
                return;
            foreach (var animClip in clip.GetClips()) {
                animClip.SetPlayRangeToLayersRange();
            }
        }

        /// <summary>
        /// Disposes the previous clock, starts the new one and resets the speed to its default. The
        /// SyncClock test matches that exact type only.
        /// </summary>
        public void SetClock(IClock clock) {
            _clock?.Dispose();
            _clock = clock;
            _clock.onClockTick += OnClockTick;
            _clock.Initialize(60f);
            _clock.Start();
            PlaybackSpeedMultiplier = PLAYBACK_SPEED_DEFAULT;
            if(isLooping && clock.GetType() == typeof(SyncClock)) { //sync clock forces everything forward, loop becomes an infinte loop
                isLooping = false;
                _logger.Warning("[WorldAnimatorController] - Setting SyncClock with looping will cause an infinite loop. Disabling loop");
            }
            if(ForceSingleThread)
                _logger.Warning("[WorldAnimatorController] - You are overriding a clock while ForceSingle thread is true");
        }

        public void SetFrameRate(TimeFrameRate frameRate) {
            timeFrameRate = frameRate;
        }

        public void SetLoop(bool value) {
            isLooping = value;
        }

        /// <summary>
        /// Clamped to the range: with a range of 0 to 15 s, 0.5 gives 7.5 s and 1.2 gives 18,
        /// clamped to 15.
        /// </summary>
        public void GoToNormalizedTime(float normalizedTime) {
            GoTo(new TimeLong((double)GetDenormalizedTime(normalizedTime, minTime.GetSeconds(), maxTime.GetSeconds())));
        }

        /// <summary>
        /// Moves current time in a "Playback" context. If append is true -> currentTime += time; else: currentTime = time;
        /// </summary>
        /// <param name="time"></param>
        public void GoTo(TimeLong time, bool append = false) {
            // Not clamped to minTime or maxTime, so normalizedTime can fall outside 0 to 1 until a
            // tick moves time back into range.
            currentTime = append ? currentTime + time : time;
            UpdateNormalizedTime();
            if(!IsInteractionSilent)
                OnInteraction?.Invoke(this, new TimeUpdateEventArgs(currentTime, isPlaying));
        }


        public void GoToFrame(int frames) {
            currentTime = new TimeLong(frames, timeFrameRate.rate);
            UpdateNormalizedTime();
            if (!IsInteractionSilent)
                OnInteraction?.Invoke(this, new TimeUpdateEventArgs(currentTime, isPlaying));
        }

        public void GoToFirstFrame() {
            GoTo(minTime);
        }

        public void GoToLastFrame() {
            GoTo(maxTime);
        }

        /// <summary>
        /// Past the last frame this wraps to the first frame when looping, and otherwise stays on
        /// the last frame.
        /// </summary>
        public void GoToNextFrame() {
            int frame = currentTime.GetFrame(timeFrameRate) + 1;

            if (frame > maxTime.GetFrame(timeFrameRate))
                frame = isLooping ? minTime.GetFrame(timeFrameRate) : maxTime.GetFrame(timeFrameRate);

            GoToFrame(frame);
        }

        public void GoToPreviousFrame() {
            int frame = currentTime.GetFrame(timeFrameRate) - 1;

            if (frame < minTime.GetFrame(timeFrameRate))
                frame = isLooping ? maxTime.GetFrame(timeFrameRate) : minTime.GetFrame(timeFrameRate);

            GoToFrame(frame);
        }

        private void UpdateNormalizedTime() {
            normalizedTime = GetNormalizedTime(currentTime.GetSeconds(), minTime.GetSeconds(), maxTime.GetSeconds());
        }

        /// <summary>
        /// Time 7.5 with a range of 5 to 15 gives 0.25. A range no wider than float.Epsilon gives
        /// 0.
        /// </summary>
        private static float GetNormalizedTime(float inputTime, float minTime, float maxTime) {
            return Math.Abs(maxTime - minTime) > float.Epsilon ? (inputTime - minTime) / (maxTime - minTime) : 0.0f;
        }

        private static float GetDenormalizedTime(float normalizedTime, float minTime, float maxTime) {
            return Mathf.Clamp(normalizedTime * (maxTime - minTime) + minTime, minTime, maxTime);
        }

        /// <summary>
        /// At speed 2, a 0.016 s tick adds 0.032 s. An empty or reversed range pins currentTime to
        /// minTime, even while paused.
        /// </summary>
        private void AdvancePlaybackCurrentTime(float deltaTime) {
            if (maxTime > minTime) {
                if (isPlaying) {
                    currentTime += new TimeLong(deltaTime * this.PlaybackSpeedMultiplier);
                    if (isLooping) { //loop on
                        // The while loops handle steps longer than one range length; with a range
                        // of 0 to 10 s, 10.5 wraps to 0.5.
                        if (currentTime < minTime) {
                            while (currentTime < minTime) currentTime += (maxTime - minTime);
                        } else if (currentTime > maxTime) {
                            while (currentTime > maxTime) currentTime -= (maxTime - minTime);
                        }

                    } else { //Loop off
                        if (currentTime < minTime) {
                            currentTime = minTime;
                        } else if (currentTime > maxTime) {
                            currentTime = maxTime;
                        }
                    }
                }
            } else { 
                currentTime = minTime;
            }
        }

        /// <summary>
        /// Uses wall-clock time since Record was called, added to the start timestamp; the tick
        /// delta and the speed multiplier play no part.
        /// </summary>
        private void AdvanceRecordingCurrentTime() {
            long current = Stopwatch.GetTimestamp();
            double seconds = (double)(current - _startRecordingSystemTime) / (double)Stopwatch.Frequency;
            currentTime = _startRecordingLocalTime + new TimeLong(seconds);
        }

        void OnClockTick(ClockInfo clockInfo) {
            if (isRecording) {
                AdvanceRecordingCurrentTime();
            } else { 
                AdvancePlaybackCurrentTime(clockInfo.deltaTime);
            }

            // Computed before the world update, against the values last reported through
            // onTimeUpdated.
            var hasChanged = _lastTime != currentTime || !(_lastIsPlaying == isPlaying);

            // The world updates only when idling updates are on or playback is running, and the
            // world's own IsTimeToUpdateWorld check agrees. The last-reported values change only
            // in this branch, so a change that is skipped here is still reported on a later tick.
            if ((isIdlingUpdate || isPlaying) && world != null && world.IsTimeToUpdateWorld(clockInfo.deltaTime)) {
                world.PlaybackAtTime(currentTime);
                onWorldUpdated?.Invoke(world, null);
                if (hasChanged) {
                    onTimeUpdated?.Invoke(this, new TimeUpdateEventArgs(currentTime, isPlaying));
                    _lastTime = currentTime;
                    _lastIsPlaying = isPlaying;
                }
            }

            if (currentTime > maxTime) {
                if (isPlaying) {
                    StopPlayback();
                }
            }

            // normalizedTime is refreshed only on ticks where time or play state changed.
            if(hasChanged) {
                UpdateNormalizedTime();
            }
        }

        /// <summary>
        /// A non-looping player sitting exactly on maxTime restarts from the first frame.
        /// </summary>
        public void Play() {
            if (!isLooping && currentTime == maxTime) {
                GoToFirstFrame();
            }

            isPlaying = true;


            if (!IsInteractionSilent)
                OnInteraction?.Invoke(this, new TimeUpdateEventArgs(currentTime, isPlaying));
        }

        /// <summary>
        /// Stops any ongoing recording first. The stopwatch start is taken before awaiting the
        /// world's StartRecording, so recorded time includes how long that call takes, and
        /// isRecording becomes its result.
        /// </summary>
        public async Task<bool> Record(TimeLong startTimestamp = default, string recordingClipName = null, object recordingContext = null) {

            if (isRecording) {
                await StopRecording(); //stop current recording
            }

            isPlaying = false;

            //Initialize for Recording Mode
            _startRecordingSystemTime = Stopwatch.GetTimestamp();
            _startRecordingLocalTime = startTimestamp;

            isRecording = await world.StartRecording(_startRecordingLocalTime, recordingClipName, recordingContext);
            return isRecording;
        }

        public void TogglePlay() {
            isPlaying = !isPlaying;
            if (!IsInteractionSilent)
                OnInteraction?.Invoke(this, new TimeUpdateEventArgs(currentTime, isPlaying));
        }

        public void Pause() {
            isPlaying = false;
            if (!IsInteractionSilent)
                OnInteraction?.Invoke(this, new TimeUpdateEventArgs(currentTime, isPlaying));
        }

        public void Dispose() {
            _clock.onClockTick -= OnClockTick;
            _clock.Dispose();
        }

        /// <summary>
        /// Not allowed while recording. It also returns to the first frame.
        /// </summary>
        public void StopPlayback() {
            if (isRecording) throw new InvalidOperationException("Please use StopRecording when stopping a recording");
            isPlaying = false;
            GoToFirstFrame();
        }

        /// <summary>
        /// isRecording is cleared only after the world finishes stopping, so ticks during the await
        /// still advance recording time. Time then returns to the first frame.
        /// </summary>
        public async Task<IClipPlayer> StopRecording(TimeLong stopTimestamp = default, IProgress<float> progress = null, bool canceled = false, bool setActiveClip = true) {
            if (!isRecording) throw new InvalidOperationException("Please use StopPlayback when stopping a playback");
            var newRecordedClips = await world.StopRecording(stopTimestamp, progress, true, canceled, setActiveClip);
            isRecording = false;
            GoToFirstFrame();
            return newRecordedClips;
        }

        /// <summary>
        /// Fires the world's queued events at the current time, but only when paused, with a world
        /// present and RunningPipeline equal to 0.
        /// </summary>
        public void FireEvents() {
            if(!isPlaying && world != null && world.RunningPipeline == 0) {
                world.FireCurrentEventQueue(currentTime);
            }
        }
    }
}
