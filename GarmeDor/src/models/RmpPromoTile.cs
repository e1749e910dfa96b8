/*
 * Promotional tile read from JSON with Unix-time dates; two tiles are equal, and hash alike, when
 * their Id strings match, whatever the other fields hold.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace GarmeDor.models
{
	public class RmpPromoTile : IEquatable<RmpPromoTile>
	{
		public string Id { get; set; }
        public string Name { get; set; }
		public string Title { get; set; }
		public string Category { get; set; }
		public string ImageUrl { get; set; }
		public string Link { get; set; }
		[JsonConverter(typeof(UnixDateTimeConverter))]
		public DateTime CreatedAt { get; set; }
		[JsonConverter(typeof(UnixDateTimeConverter))]
		public DateTime UpdatedAt { get; set; }
		/// <summary>
		/// Ticks count 100-nanosecond units from year 1, not Unix time; Unix timestamp 0 becomes
		/// 621355968000000000.
		/// </summary>
		[JsonIgnore]
		public long CreatedAtLong
		{
			get { return CreatedAt.Ticks; }
		}
		[JsonIgnore]
		public long UpdatedAtLong
		{
			get { return UpdatedAt.Ticks; }
		}

		public bool Equals(RmpPromoTile other) => Id == other.Id;

		public override bool Equals(object obj)
		{
			RmpPromoTile promoTile = obj as RmpPromoTile;
			if (promoTile == null)
				return false;
			else
				return Equals(promoTile);
		}

		public override string ToString()
		{
			return string.Format("[{0}] {1} | Title: {2} | Category: {3} | Image: {4} | Link: {5} | Created: {6} | Last updated: {7} ",
				Id, Name, Title, Category, ImageUrl, Link, CreatedAt, UpdatedAt);
		}

		/// <summary>
		/// Matches Equals by hashing only Id, so tiles behave consistently as keys in sets and
		/// dictionaries.
		/// </summary>
		public override int GetHashCode()
		{
			return Id.GetHashCode();
		}
	}
}
