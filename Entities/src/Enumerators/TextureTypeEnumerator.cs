/*
 * Yields each TextureType value in the order Enum.GetValues returns them, which is by underlying
 * value, reading the enum afresh on each enumeration.
 */
namespace Entities.Enumerators
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using EntityTypes.Texture;

    public class TextureTypeEnumerator : IEnumerable<TextureType>
    {
        public IEnumerator<TextureType> GetEnumerator()
        {
            foreach (TextureType textureType in Enum.GetValues(typeof(TextureType)))
            {
                yield return textureType;
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
