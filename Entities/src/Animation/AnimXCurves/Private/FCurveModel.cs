using System;
using EntityTypes;
using MessagePack;

namespace Entities.Animation.AnimXCurves.Private
{
    [MessagePackObject]
    public class FCurveModel : IFCurveModel
    {
        // Alignment constant used in reallocations in order to avoid small increments in size of buffer
        protected const int DEFAULT_RESIZE_ALIGNMENT = 1;

        // Alignment of memory
        protected const int ALLOC_ALIGNMENT = 4;

        // Data
        [Key("keys")] private byte[] _keys;

        [Key("samplingRate")] private double _samplingRate;

        [Key("samplingPeriod")] private TimeLong _samplingPeriod;

        /// <summary>
        /// Exposes the internal array itself, not a copy.
        /// </summary>
        [IgnoreMember] public byte[] keys => _keys;
        [IgnoreMember] public int keyCapacity => _keyCapacity;
        [IgnoreMember] public int keySize => _keySize;
        [Key("offsetStartTime")] public TimeLong offsetStartTime { get; set; }
        
        [IgnoreMember] public double samplingRate
        {
            get => _samplingRate;
            set => SetSamplingRate(value);
        }

        [IgnoreMember] public TimeLong samplingPeriod => _samplingPeriod;

        [Key("keyCount")] public int keyCount { get; protected set; } = 0;

        // How big will the reserved memory be
        [IgnoreMember] private int _resizeAlignment = DEFAULT_RESIZE_ALIGNMENT;

        // Current capacity of memory
        [Key("keyCapacity")] private int _keyCapacity = 0;

        // Size of value for one given moment in time
        [Key("keySize")] private int _keySize = 0;

        /// <summary>
        /// Used by MessagePack, which restores the fields by their Key names.
        /// </summary>
        [SerializationConstructor]
        private FCurveModel()
        {
        }

        #region Interface

        // Constructs a model
        public FCurveModel(int numberOfKeys, int keySize, TimeLong offsetStartTime, double samplingRate,
            bool allocateOnlyCapacity = false, int resizeAlignment = DEFAULT_RESIZE_ALIGNMENT)
        {
            _resizeAlignment = resizeAlignment;

            _keySize = keySize;
            this.offsetStartTime = offsetStartTime;
            // Goes through the setter, so a non-positive rate leaves rate 0 and the default
            // period.
            this.samplingRate = samplingRate;

            // keySize must already be set here, since Allocate sizes the buffer by it.
            Allocate(numberOfKeys, allocateOnlyCapacity);
        }

        /// <summary>
        /// Rates at or below float.Epsilon are ignored, keeping the previous rate and period. A
        /// rate of 30 gives a period built from 1/30.
        /// </summary>
        public void SetSamplingRate(double rate)
        {
            if (rate > float.Epsilon)
            {
                _samplingRate = rate;
                _samplingPeriod = new TimeLong(1.0f / rate);
            }
        }

        // Similar to clear, this will reset the model
        public void Clear()
        {
            Allocate(0, false);
        }

        // Sets a new size of the given key.
        public void SetKeySize(int size) => _keySize = size;

        /// <summary>Sets new size of the internal buffer and new count of keys.</summary>
        /// <param name="newCount">Amount of keys to allocate to.</param>
        public void SetKeyCount(int newCount)
        {
            // A count below the current count or below the capacity only moves keyCount and leaves
            // the bytes untouched. Any other larger count goes through AllocateMore, which keeps
            // the existing bytes.
            if (newCount < keyCount || newCount < _keyCapacity)
            {
                // If we are shrinking in terms of key count, we just need to cap
                // the current one.
                keyCount = newCount;
            }
            else if (newCount > keyCount)
            {
                // If we are allocating the new keys, make sure we update the values
                AllocateMore(newCount);
                keyCount = newCount;
            }
        }

        /// <summary>Assigns everything from the second model. No new allocation is done
        /// increasing memory consumption.</summary>
        /// <param name="otherModel">Model to assign values from.</param>
        public void AssignFrom(IFCurveModel otherModel)
        {
            // Takes the other model's byte array by reference, so later writes through either
            // model show in both.
            _keys = otherModel.keys;
            _keyCapacity = otherModel.keyCapacity;
            keyCount = otherModel.keyCount;
            _keySize = otherModel.keySize;
            this.offsetStartTime = otherModel.offsetStartTime;
            samplingRate = otherModel.samplingRate;
        }

        /// <summary>Copies everything from the second model. New allocation is done if the
        /// target model does not have sufficient capacity.</summary>
        /// <param name="otherModel">Model to copy values from.</param>
        /// <param name="useCustomCount">Specifies if use the custom count instead of number of keys in other model.</param>
        /// <param name="customCount">Value of custom capacity to allocate. Must be less or equal than the count
        /// of the keys in other model.</param>
        public void CopyFrom(IFCurveModel otherModel, bool useCustomCount = false, int customCount = 0)
        {
            int copyCount = (useCustomCount ? Math.Min(customCount, otherModel.keyCount) : otherModel.keyCount);

            // The buffer is replaced, losing the current keys, only when key sizes differ or
            // capacity is short. Otherwise the copy overwrites in place.
            if (_keySize != otherModel.keySize || keyCapacity < copyCount)
            {
                _keySize = otherModel.keySize;
                Allocate(copyCount);
            }

            Array.Copy(otherModel.keys, _keys, copyCount * _keySize);

            keyCount = copyCount;
            this.offsetStartTime = otherModel.offsetStartTime;
            samplingRate = otherModel.samplingRate;
        }

        public void SetResizeAlignment(int alignment) => _resizeAlignment = alignment;

        /// <summary>
        /// Replaces the buffer with a new zeroed array, dropping existing keys. The key count is
        /// rounded up to the resize alignment, then the bytes to a multiple of 4. For example, 5
        /// keys of 3 bytes with alignment 1 give 15 → 16 bytes and capacity 5. keySize must be
        /// nonzero, since capacity divides by it.
        /// </summary>
        public void Allocate(int numberOfKeys, bool allocateOnlyCapacity = false)
        {
            int bytesToAllocate = ((int) Math.Ceiling((double) numberOfKeys / _resizeAlignment) * _resizeAlignment) *
                                  _keySize;
            int allocationSize = ((int) Math.Ceiling((double) bytesToAllocate / ALLOC_ALIGNMENT)) * ALLOC_ALIGNMENT;
            _keys = new byte[allocationSize];

            UpdateCapacityOfKeys();

            // This is in fact a work-around when we create a corrective animations that have no data.
            keyCount = (allocateOnlyCapacity ? 0 : numberOfKeys);
        }

        /// <summary>Allocates a new memory buffer based on the new capacity specified in the call.</summary>
        /// <param name="newCapacity">Capacity to real-allocate to.</param>
        /// <param name="useCustomAlignment">Specifies custom reallocation alignment just for this operation</param> 
        /// <param name="customAlignment">Reallocation alignment for the operation, when specified.</param>
        private void AllocateMore(int newCapacity, bool useCustomAlignment = false,
            int customAlignment = DEFAULT_RESIZE_ALIGNMENT)
        {
            int resizeAlignment = !useCustomAlignment ? _resizeAlignment : customAlignment;
            int bytesToAllocate =
                ((int) Math.Ceiling((double) newCapacity / resizeAlignment)) * resizeAlignment * _keySize;
            int allocationSize = ((int) Math.Ceiling((double) bytesToAllocate / ALLOC_ALIGNMENT)) * ALLOC_ALIGNMENT;

            Array.Resize(ref _keys, allocationSize);
            UpdateCapacityOfKeys();
        }

        public void UpdateCapacityOfKeys()
        {
            // Rounds down, so padding from the 4-byte alignment never counts as a key.
            _keyCapacity = keys.Length / _keySize;
        }

        // Push everything down and create the new value at the first key
        public void PushFront()
        {
            // We should have enough capacity to receive the new frame at the buffer start
            if (keyCapacity - keyCount <= 1)
            {
                // Grows when fewer than two slots are free: by one key with alignment 1, plus any
                // 4-byte padding.
                AllocateMore(keyCapacity + 1, false, 1);
            }

            // Create some empty space at the up front
            Array.Copy(keys, 0, keys, _keySize, keyCount * _keySize);
            // Array.Copy handles the overlapping shift. Slot 0 still holds the bytes of the former
            // first key, not zeros.
            keyCount += 1;
        }

        // Adds at the end
        public void PushBack()
        {
            // We need to check if we need to internally reallocate memory and update
            // values in member variables
            if (keyCapacity - keyCount <= 0)
            {
                // The new last slot keeps whatever bytes are already there: zeros from allocation
                // or leftovers from removed keys.
                AllocateMore(keyCapacity + 1, false, 1);
            }

            keyCount += 1;
        }

        // Copy everything either up or down to allocate new memory for the given frame.
        public void PushAt(int index)
        {
            // For an index inside the keys, the new slot keeps a copy of the key that moved up to
            // index + 1. Past the end, the skipped slots keep their existing bytes.
            if (index < keyCount)
            {
                // This is the inside-array PushAt function.
                // Ensure we have enough capacity to shift memory up the array by one index
                // to allocate the space for an empty frame at the desired index.
                if (keyCapacity - keyCount <= 1)
                {
                    AllocateMore(keyCapacity + 1, false, 1);
                }

                // Just shuffle everything up by 1 key size
                Array.Copy(keys, index * _keySize, keys, (index + 1) * _keySize, (keyCount - index) * _keySize);

                // To be sure, so we don't have a spot where we actually don't have the
                // memory allocated (we just shifted everything up by 1, but maybe we
                // wouldn't have to allocate new memory to the end: ie, pushing an empty
                // slot to the previous end and not to the spot after end).
                keyCount += 1;
            }
            else if ((index >= keyCount) && (index < keyCapacity - 1))
            {
                // No need to iterate everything, we just expand the index or value,
                // since the count is stored anyway. The slots are zero'ed only once
                // by the allocator.
                keyCount = index + 1;
            }
            else
            {
                // This is the result of us shifting everything up, we need to re-allocate.
                AllocateMore(index + 1, false, 1);
                keyCount = index + 1;
            }
        }

        /// <summary>
        /// Always returns true. Removing the last key only lowers the count, and its bytes stay in
        /// the buffer.
        /// </summary>
        public bool RemoveKeyAt(int index)
        {
            if (index < keyCount - 1)
            {
                Array.Copy(_keys, (index + 1) * _keySize, _keys, index * _keySize, (keyCount - index - 1) * _keySize);
            }

            keyCount = Math.Max(0, keyCount - 1);
            return true;
        }

        // Resizes memory easily so we only take the number of slots for the parameters we have.
        public void ShrinkToCount()
        {
            // Shrinks to keyCount + 1 keys, leaving one spare. For example, 3 keys of 6 bytes
            // become 24 bytes and capacity 4.
            if (keyCount > 0 && (keyCapacity - keyCount > 0))
            {
                // Size, not count = 1
                int resizeAlignment = 1;

                int bytesToAllocate = ((int) Math.Ceiling((double) (keyCount + 1) / resizeAlignment) *
                                       resizeAlignment) * _keySize;
                int allocationSize = ((int) Math.Ceiling((double) bytesToAllocate / ALLOC_ALIGNMENT)) * ALLOC_ALIGNMENT;

                Array.Resize(ref _keys, allocationSize);
                UpdateCapacityOfKeys();
            }
        }
        #endregion
    }
}
