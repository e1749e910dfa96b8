/*
 * View model for one motion-library asset, built either from a search hit or from a server motion
 * asset. Both constructors copy the display name and creator, then fill a MolibAssetMetaData with
 * id, pricing, frames and tag lists. Price tiers come from two overloads with different rules.
 * Equality compares asset ids only.
 */
using System;
using System.Collections.Generic;
using TeamSearch.models;
using Entities.Abstractions.Generics;
using Entities.Extensions;
using Entities.Persistence;
using GarmeDor.models;
using GarmeDor.models.assets;
using GarmeDor.models.ValueObjects;

namespace BeldaRel.models {
    public class MotionLibraryAssetViewData : IEquatable<MotionLibraryAssetViewData> {
        private World full_file;
        private IProgress<float> progressorFileFull;
        public MolibAssetMetaData molibAssetMetaData { get; }

        public string name { get; }
        public string asset_type { get;}
        /// <summary>
        /// Unlike the other fields, the creator name can be changed after construction.
        /// </summary>
        public string creator_name { get; set; }
        public float rating { get; }
        public RmpAsset rmpAsset { get; }
        public string takeMetaDataBase64 { get; }
        public byte[] animationData { get; }
        
        public string Name => name;
        public RmpAssetType AssetType => RmpAsset.GetRmpAssetTypeEnum(asset_type);
        
        public string CreatorName => creator_name;
        public float Rating => rating;

        /// <summary>
        /// Each list in the hit is copied item by item into a fresh EventList, and a null list
        /// becomes an empty one.
        /// </summary>
        public MotionLibraryAssetViewData(MotionLibraryAssetHit hit) {
            name = hit.title;
            creator_name = hit.organization;
        
            molibAssetMetaData = new MolibAssetMetaData() {
                asset_id = AssetId.FromString(hit.objectID),
                title = hit.title,
                actor_gender = hit.actor_gender,
                is_looping = hit.is_looping,
                fps = hit.fps,
                publisher = hit.organization,
                price_tier = GetPriceTierEnum(hit),
                price_eur = hit.price_eur,
                price_usd = hit.price_usd,
                start_frame = hit.start_frame,
                end_frame = hit.end_frame,
                categories = new EventList<string>()
            };
            
            if (hit.categories != null) {
                foreach(var category in hit.categories)
                    molibAssetMetaData.categories.Add(category);
            }

            molibAssetMetaData.sub_categories = new EventList<string>();
            if (hit.sub_categories != null) {
                foreach(var sub_category in hit.sub_categories)
                    molibAssetMetaData.sub_categories.Add(sub_category);
            }

            molibAssetMetaData.basic_motions = new EventList<string>();
            if (hit.basic_motions != null) {
                foreach(var basic_motion in hit.basic_motions)
                    molibAssetMetaData.basic_motions.Add(basic_motion);
            }

            molibAssetMetaData.custom_tags = new EventList<string>();
            if (hit.custom_tags != null) {
                foreach(var custom_tag in hit.custom_tags)
                    molibAssetMetaData.custom_tags.Add(custom_tag);
            }
        }

        /// <summary>
        /// The list fields are assigned by reference, so the metadata and the source asset share
        /// the same list objects. custom_tags is not set on this path and stays null.
        /// </summary>
        public MotionLibraryAssetViewData(RmpMotionAsset rmpMotionAsset) {
            name = rmpMotionAsset.title;
            // A missing organization leaves both creator_name and publisher null.
            creator_name = rmpMotionAsset.organization?.name;

            molibAssetMetaData = new MolibAssetMetaData() {
                asset_id = rmpMotionAsset.id,
                title = rmpMotionAsset.title,
                actor_gender = rmpMotionAsset.actor_gender.ToString(),
                is_looping = rmpMotionAsset.isLooping,
                fps = rmpMotionAsset.fps,
                publisher = rmpMotionAsset.organization?.name,
                price_tier = GetPriceTierEnum(rmpMotionAsset),
                price_eur = rmpMotionAsset.price_category != null ? (int)rmpMotionAsset.price_category.price_eur : 0,
                price_usd = rmpMotionAsset.price_category != null ? (int)rmpMotionAsset.price_category.price_usd : 0,
                start_frame = rmpMotionAsset.start_frame,
                end_frame = rmpMotionAsset.end_frame,
                categories = rmpMotionAsset.categories,
                sub_categories = rmpMotionAsset.sub_categories,
                basic_motions = rmpMotionAsset.basic_motions,
            };
        }

        /// <summary>
        /// Only the exact string "FREE" maps to Free; "free", null or any other value maps to
        /// Other, and this overload never returns Paid.
        /// </summary>
        MoLibAssetPriceCategories GetPriceTierEnum(MotionLibraryAssetHit hit) {
            switch (hit.price_category) {
                case "FREE":
                    return MoLibAssetPriceCategories.Free;
                default:
                    return MoLibAssetPriceCategories.Other;
            }
        }

        /// <summary>
        /// A price category whose id equals PriceCategory.OTHER maps to Free; a null category or
        /// id, or any other id, maps to Paid.
        /// </summary>
        MoLibAssetPriceCategories GetPriceTierEnum(RmpMotionAsset rmpMotionAsset) {
            if (rmpMotionAsset.price_category?.id != null)
                if (rmpMotionAsset.price_category.id == PriceCategory.OTHER)
                    return MoLibAssetPriceCategories.Free;
            
            return MoLibAssetPriceCategories.Paid;
        }

        /// <summary>
        /// Only the asset ids are compared; a null argument throws a NullReferenceException.
        /// </summary>
        public bool Equals(MotionLibraryAssetViewData other) {
            return other.molibAssetMetaData.asset_id ==
                   molibAssetMetaData.asset_id;
        }

        public string GetPriceString() {
            // Formats the USD price as a whole number, so 25 becomes "25"; the EUR price is not
            // used.
            return molibAssetMetaData.price_usd.ToString("F0");
        }

        public enum MoLibAssetPriceCategories {
            Free,
            Other,
            Paid
        }

        /// <summary>
        /// Loop frames and timestamps are not set by either constructor, so they keep their
        /// defaults of 0.
        /// </summary>
        public class MolibAssetMetaData {
            public AssetId asset_id;
            public string title;
            public string publisher;
            public string actor_gender;
            public MoLibAssetPriceCategories price_tier;
            public int price_usd;
            public int price_eur;
            public bool is_looping;
            public int fps;
            public int start_frame;
            public int end_frame;
            public int loop_frame_start;
            public int loop_frame_end;
            public double created_at;
            public double updated_at;
            
            public List<string> categories;
            public List<string> sub_categories;
            public List<string> basic_motions;
            public List<string> custom_tags;

            /// <summary>
            /// Changes only the metadata's publisher; the outer creator_name stays as it was.
            /// </summary>
            public void SetPublisherName(string name) => publisher = name;
        }
    }
}
