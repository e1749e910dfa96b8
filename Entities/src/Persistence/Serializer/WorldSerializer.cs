/*
 * Saves, loads and copies World objects and other resources. Files and byte arrays go through the
 * versioned, LZ4-compressed MessagePack format of externalSerializer, while Clone uses plain
 * MessagePack in memory. The World-returning loaders call OnDeserialize on the result before
 * returning it, but LoadFromEntityAssetFile and LoadResource return the decoded object as is.
 */
using Entities.Abstractions.Helper.IO;
using Entities.Persistence.Serializer;
using System.IO;
using Entities.Abstractions;
using Entities.Animation;
using MessagePack;

namespace Entities.Persistence.Serializer;

public static class WorldSerializer
{
    internal static IDataSerializer externalSerializer { get; private set; }
    internal static IDataSerializer internalSerializer { get; private set; }

    static WorldSerializer()
    {
        externalSerializer = new HeaderLZ4MessagePackDataSerializer();
        internalSerializer = new MessagePackDataSerializer();
    }

    public static void SaveToFileWorld(string filePath, World world)
    {
        byte[] encodedRawData = externalSerializer.Serialize<World>(world);
        IOHelper.WriteToFile(filePath, encodedRawData);
    }

    /// <summary>
    /// Writes the same bytes as SaveToFileWorld.
    /// </summary>
    public static void SaveToFile(string filePath, World world)
    {
        byte[] encodedRawData = externalSerializer.Serialize<World>(world);
        IOHelper.WriteToFile(filePath, encodedRawData);
    }


    public static World LoadFromEntityAssetFile(string filePath)
    {
        byte[]? encodedRawData = IOHelper.ReadFileBytes(filePath);
        // A null result from ReadFileBytes is reported as a missing file.
        if (encodedRawData == null)
            throw new FileNotFoundException("Couldn't find the specified file:" + filePath);

        return externalSerializer.Deserialize<World>(encodedRawData);
    }

    public static World LoadFromFileWorld(string filePath)
    {
        World result = LoadFromEntityAssetFile(filePath);
        result.OnDeserialize();

        return result;
    }

    public static World LoadWorldResource(byte[] bytes, bool changeAllIds = false)
    {
        World result = LoadResource<World>(bytes);
        result.OnDeserialize();
        // Ids are changed only after OnDeserialize has run on the loaded world.
        if (changeAllIds)
            result.ChangeAllIds();

        return result;
    }


    public static T LoadResource<T>(byte[] bytes) where T : class
    {
        return externalSerializer.Deserialize<T>(bytes);
    }


    public static void SaveWorldResource(string filePath, World world)
    {
        SaveResource(filePath, world);
    }

    public static void SaveResource(string filePath, object world)
    {
        // T is object here, so the file uses the same header and compression as world saves.
        byte[] encodedRawData = externalSerializer.Serialize<object>(world);
        IOHelper.WriteToFile(filePath, encodedRawData);
    }

    public static byte[] Serialize(World world) => Serialize(world, externalSerializer);
    private static byte[] Serialize(World world, IDataSerializer serializer)
    {
        return serializer.Serialize(world);
    }

    public static World Deserialize(byte[] bytes) => Deserialize(bytes, externalSerializer);
    public static World Deserialize(byte[] bytes, IDataSerializer serializer)
    {
        World? result = serializer.Deserialize<World>(bytes);
        result.OnDeserialize();

        return result;
    }

    public static World Clone(World world)
    {
        // These internal bytes carry no header or compression and are fed straight back into the
        // same serializer. Deserialize then calls OnDeserialize on the new World.
        byte[] serialized = Serialize(world, internalSerializer);
        return Deserialize(serialized, internalSerializer);
    }
}
