using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Entities.Character.Humanoid;
using EntityTypes.Animation;
using Newtonsoft.Json;

namespace EntitiesResources
{
    /// <summary>
    /// Bone naming templates for export: ASCII JSON objects from a template bone name to the
    /// humanoid bone's name (and to "ROOT" for the node above the hips, where the convention has
    /// one).
    /// </summary>
    public static class SkeletonTemplateResource
    {
        public enum SkeletonTemplateType
        {
            Default,
            HumanIK,
            Mixamo,
            UE,
            Biped
        }

        public static byte[] GetSkeletonTemplate(SkeletonTemplateType templateType)
        {
            var (names, prefix, root) = templateType switch
            {
                SkeletonTemplateType.HumanIK => (DefaultHumanoidMaps.GetHumanIKNames(), "", null),
                SkeletonTemplateType.Mixamo => (DefaultHumanoidMaps.GetHumanIKNames(), "mixamorig:", null),
                SkeletonTemplateType.UE => (DefaultHumanoidMaps.GetUENames(), "", "root"),
                SkeletonTemplateType.Biped => (DefaultHumanoidMaps.GetBipedNames(), "", "Bip01"),
                _ => (DefaultHumanoidMaps.GetActorNames(), "", null),
            };
            // The bone side uses the enum's own name for the value, as the reader looks it up.
            var template = names.ToDictionary(n => prefix + n.Value, n => Enum.GetName(typeof(HumanBodyBone), n.Key));
            if (root != null)
                template[root] = "ROOT";
            return Encoding.ASCII.GetBytes(JsonConvert.SerializeObject(template));
        }
    }
}
