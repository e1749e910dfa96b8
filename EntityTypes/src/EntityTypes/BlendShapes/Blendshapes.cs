/*
 * Blendshape holds a fixed-size channel array, filled slot by slot through PlaceChannel. Channels
 * are found by name through a dictionary keyed by the hash of the lowercased name; the dictionary
 * is built on first use and dropped whenever the array is replaced. Each BlendshapeChannel owns an
 * array of shapes with frame weights and a current deform value; every change to that value raises
 * an event. Each BlendshapeShape stores optional diff index arrays alongside vertex, normal and
 * tangent data. MessagePack writes names, channels, shapes and defaults, but not the current
 * deform value or the lookup.
 */
using EntityTypes.Animation.Attributes;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using System;
using System.Numerics;
using System.Collections.Generic;



namespace EntityTypes.BlendShapes
{
	[MessagePackObject]
	public class Blendshape
	{
				[Key("blendshapeName")]
		[ExposedProperty("Name")]
		public string name { get; private set; }

				/// <summary>
				/// Counts array slots, including slots not yet filled.
				/// </summary>
				[IgnoreMember]
		public int numberOfChannels => blendshapeChannels.Length;

				[Key("blendshapeChannels")]
		[ExposedPropertyList("Channels")]
		[DynamicListAnimationTarget("blendshapeChannels", nameof(BlendshapeChannel.name))]
		public BlendshapeChannel[] blendshapeChannels { get; private set; }

				/// <summary>
				/// Next slot PlaceChannel writes. ResizeChannels leaves it unchanged.
				/// </summary>
				[IgnoreMember]
		private int _localIndex = 0;

				/// <summary>
				/// Keys are hash codes of lowercased names, so lookups ignore case. Null means
				/// "build on next lookup or placement".
				/// </summary>
				[IgnoreMember]
		private Dictionary<int, BlendshapeChannel> _lookupChannels = null;
				/// <summary>
				/// Leaves blendshapeChannels null, so channel counts and lookups throw
				/// NullReferenceException until deserialization sets the array.
				/// </summary>
				public Blendshape() { }

				public Blendshape(string name, int numberOfChannels)
		{
			this.name = name;
			blendshapeChannels = new BlendshapeChannel[numberOfChannels];

			// Dropping the table makes the first lookup or placement build it from the current
			// array.
			ClearLookUpTable();
		}

				public string GetChannelName(int index)
		{
			// An out-of-range index throws IndexOutOfRangeException; an unfilled slot throws
			// NullReferenceException.
			return blendshapeChannels[index].name;
		}

				public BlendshapeChannel GetChannel(int index)
		{
			return blendshapeChannels[index];
		}

				public void SetChannelDeformValue(int index, float value)
		{
						blendshapeChannels[index].SetDeformValue(value);
		}

				public void SetChannelDefaultDeformValue(int index)
		{
			// Restores the channel's own default and raises its change event.
			blendshapeChannels[index].SetDeformValue(blendshapeChannels[index].defaultDeformValue);
		}

				public float GetChannelDeformValue(int index)
		{
			return blendshapeChannels[index].deformValue;
		}

		/// <summary>
				/// This function returns first found channel with a given name.
				/// If no channel is found it returns null.
				/// </summary>
		public BlendshapeChannel FindChannelByName(string name)
		{
			if (_lookupChannels == null)
				PrepareLookUpTable();

			BlendshapeChannel channel;
			// ToLower uses the current culture. An unknown name leaves channel null; a null name
			// throws NullReferenceException.
			_lookupChannels.TryGetValue(name.ToLower().GetHashCode(), out channel);
			return channel;
		}

				public bool TryFindChannelByName(string name, out BlendshapeChannel value)
		{
			if (_lookupChannels == null)
				PrepareLookUpTable();

			return _lookupChannels.TryGetValue(name.ToLower().GetHashCode(), out value);
		}

				public void ResizeChannels(int count)
		{
			// Same count returns early and keeps the lookup.
			if (count == numberOfChannels)
			{
				return; 			}

			BlendshapeChannel[] arr = blendshapeChannels;
			// Array.Resize copies into a new array, keeping the first min(old, new) slots. Growing
			// from 3 to 5 adds two null slots at the end.
			Array.Resize(ref arr, count);
			blendshapeChannels = arr;

			// Channels may have been cut off, so the lookup is rebuilt on next use.
			ClearLookUpTable();
		}

				public void PlaceChannel(BlendshapeChannel blendshapeChannel)
		{
						// The lookup is rebuilt here from channels already placed, so channels
						// placed in order are indexed as they arrive.
						if (_lookupChannels == null)
				PrepareLookUpTable();

						// Once _localIndex reaches the array length, further calls throw; with 2
						// slots the third call throws.
						if (_localIndex < numberOfChannels)
			{
				blendshapeChannels[_localIndex] = blendshapeChannel;
				// A name whose lowercased hash is already a key makes Add throw ArgumentException.
				// The slot has already been written by then, and _localIndex does not advance.
				_lookupChannels.Add(blendshapeChannels[_localIndex].name.ToLower().GetHashCode(), blendshapeChannels[_localIndex]);
				_localIndex++;
			}
						else
			{
				throw new Exception(string.Format("Blendshape is holding {0} channels, but tried to add more than that", numberOfChannels));
			}
		}

				public void ResetChannelsWeights()
		{
			// Every slot must be filled, or this throws NullReferenceException. Each reset raises
			// that channel's event.
			foreach (BlendshapeChannel channel in blendshapeChannels)
			{
				channel.SetDeformValue(channel.defaultDeformValue);
			}
		}

		void PrepareLookUpTable()
		{
			_lookupChannels = new Dictionary<int, BlendshapeChannel>();

			for (int i = 0, length = blendshapeChannels.Length; i < length; i++)
			{
				// Null slots are skipped, so a partly placed array can still be indexed.
				if (blendshapeChannels[i] == null)
					continue;

				_lookupChannels.Add(blendshapeChannels[i].name.ToLower().GetHashCode(), blendshapeChannels[i]);
			}
		}

		void ClearLookUpTable()
		{
			_lookupChannels = null;
		}
	}

	[MessagePackObject]
	public class BlendshapeChannel
	{
						[Key("blendShapeChannelName")]
		[ExposedProperty("Name")]
		public string name { get; private set; }

				/// <summary>
				/// Counts slots, including null ones. This throws if Shapes is null, as it is after
				/// the serialization constructor until the shapes are set.
				/// </summary>
				[Key("numberOfShapes")]
		public int numberOfShapes => Shapes.Length;

				public BlendshapeShape GetLastShape()
		{
			// Returns the last slot, which may still be null. An empty array gives null.
			return Shapes.Length > 0 ? Shapes[Shapes.Length - 1] : null;
		}

		[Key("defaultDeformValue")]
		public float defaultDeformValue { get; private set; }
		/// <summary>
		/// Raised on every SetDeformValue call, even when the value is unchanged.
		/// </summary>
		public event EventHandler<float> onDeformValueChanged;

				/// <summary>
				/// Not serialized. After deserialization it is 0 until set, not defaultDeformValue.
				/// </summary>
				[IgnoreMember]
		[ExposedProperty("Deform Value")]
		[AnimationTarget("deformValue")]
		public float deformValue { get; private set; } = 0;

		public void SetDeformValue(float value)
		{
			deformValue = value;
			onDeformValueChanged?.Invoke(this, value);
		}

				[Key("shapes")]
		[ExposedPropertyList("Shapes")]
		public BlendshapeShape[] Shapes { get; internal set; } = null;

		[SerializationConstructor]
		BlendshapeChannel() { }

		
		
		
		
		
		public BlendshapeChannel(string channelName, int numberOfShapes, float defaultDeformValue)
		{
			name = channelName;
			Shapes = new BlendshapeShape[numberOfShapes];
			for (int i = 0; i < numberOfShapes; ++i)
				Shapes[i] = null;
			this.defaultDeformValue = defaultDeformValue;
			// The current value starts at the default. No handler can be attached yet.
			SetDeformValue(defaultDeformValue);
		}

		public BlendshapeChannel(string channelName, BlendshapeShape[] shapes, float defaultDeformValue)
		{
			name = channelName;
			// The caller's array is stored, so AddShape fills free slots in that same array.
			Shapes = shapes;
			this.defaultDeformValue = defaultDeformValue;
			SetDeformValue(defaultDeformValue);
		}

				public bool AddShape(BlendshapeShape shape, bool forceAppend = false)
		{
						// A null array returns false instead of throwing.
						if (Shapes == null)
				return false;

			// Finds the first free slot, e.g. [a, null, null] gives 1.
			int idx = Array.FindIndex(Shapes, e => e == null);
			if (idx >= 0 && idx < numberOfShapes)
			{
				Shapes[idx] = shape;
			}
						else if (forceAppend)
			{
				idx = numberOfShapes;
				BlendshapeShape[] arr = Shapes;
				Array.Resize(ref arr, numberOfShapes + 1);
				arr[idx] = shape;
				Shapes = arr;
			}
						else
			{
				// No free slot and no forceAppend throws.
				throw new Exception(string.Format("BlendshapeChannel expected {0} shapes and there is an attempt to add more than that", numberOfShapes));
			}

			return true;
		}

				public void NormalizeShapeWeights()
		{
						// Sums all frame weights. A null shape throws NullReferenceException.
						float sum = 0;
			foreach (BlendshapeShape shape in Shapes)
			{
				sum += shape.frameWeight;
			}

						// A total of 100 or less is left as is, e.g. 30, 30, 30.
						if (sum <= 100)
				return; 
			int i = 0;
			int length = Shapes.Length;
			foreach (BlendshapeShape shape in Shapes)
			{
				// Otherwise the old weights are replaced with evenly spaced steps ending at 100,
				// e.g. 4 shapes get 25, 50, 75, 100.
				shape.frameWeight = (100f * (i + 1)) / length;
				++i;
			}
		}
	}

	[MessagePackObject]
	public class BlendshapeShape
	{
						[Key("shapeName")]
		[ExposedProperty("Name")]
		public string name { get; private set; }

				[Key("frameWeight")]
		public float frameWeight { get; internal set; }

				[Key("isAbsolute")]
		public bool isAbsolute { get; private set; }

				/// <summary>
				/// A null index array counts as zero.
				/// </summary>
				[IgnoreMember]
		public int numberOfDiffPoints => diffPointIndices?.Length ?? 0;

				[IgnoreMember]
		public int numberOfDiffNormals => diffNormalIndices?.Length ?? 0;

				[Key("diffPointIndices")]
		public int[] diffPointIndices { get; private set; }
		[Key("diffNormalIndices")]
		public int[] diffNormalIndices { get; private set; }
		[Key("vertices")]
		public Vector3[] vertices { get; private set; }
		[Key("normals")]
		public Vector3[] normals { get; private set; }
		[Key("tangents")]
		public Vector3[] tangents { get; private set; }

		[SerializationConstructor]
		BlendshapeShape() { }

		public BlendshapeShape(string shapeName, float frameWeight, int[] positionDiffIndices, int[] normalsDiffIndices, Vector3[] shapeVertices, Vector3[] shapeNormals, Vector3[] shapeTangents = null)
		{
			name = shapeName;
			this.frameWeight = frameWeight;
			// Shapes start relative; only SetAbsolute changes this.
			isAbsolute = false;
			diffPointIndices = positionDiffIndices;
			diffNormalIndices = normalsDiffIndices;
			vertices = shapeVertices;
			normals = shapeNormals;
			tangents = shapeTangents;
		}

				public int GetDiffIndexToVertexIndex(int index)
		{
						// Returns -1 when there is no index array. An out-of-range index throws.
						if (diffPointIndices != null)
				return diffPointIndices[index];
			return -1;
		}
				public int GetDiffIndexToNormalIndex(int index)
		{
						if (diffNormalIndices != null)
				return diffNormalIndices[index];
			return -1;
		}

				public void SetAbsolute(bool flag)
		{
			isAbsolute = flag;
		}
	}
}
