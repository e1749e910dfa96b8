/*
 * Records the source file path and import time of an imported character, both serialized under
 * string keys, and passes visibility changes on to its meshes. Both values change only through the
 * setter methods, and the path setter rejects null. On a visibility change, the new state is
 * turned into one alpha value, which is assigned to every mesh component found in the entity's
 * children.
 */
using System;
using Entities.Components.Animation;
using Entities.Extensions;
using Entities.Helper.Enums;
using MessagePack;

namespace Entities.Components
{
    [MessagePackObject(false)]
    public class ImportedCharacterComponent : EntityComponent, IVisibilityStateHandler
    {
        /// <summary>
        /// Path of the source 3d file
        /// </summary>
        [Key("sourcePath")] public string SourceFilePath { get; private set; }
        
        /// <summary>
        /// Date of import
        /// </summary>
        [Key("importDate")]public DateTime ImportDate { get; private set; }
        [IgnoreMember] public override string FriendlyName { get; } = "Imported Character Component";

        public void SetSourceFilePath(string filePath)
        {
            if (filePath == null)
            {
                throw new ArgumentNullException(nameof(filePath));
            }

            SourceFilePath = filePath;
        }

        public void SetImportDate(DateTime importDate)
        {
            ImportDate = importDate;
        }

        public void OnEntityVisibilityStateChange(EntityVisibilityState newState)
        {
            MeshBaseComponent[] meshes = entity.GetComponentsInChildren<MeshBaseComponent>();

            // A null lookup result returns early, and an empty array just loops zero times.
            if (meshes == null)
            { 
                return;
            }
            
            EntityTypes.Color.Alpha visibility = newState.ToAlpha();
            foreach (var singleMesh in meshes)
            {
                singleMesh.alpha = visibility;
            }
        }
    }
}
