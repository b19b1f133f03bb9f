/*
 * Turns the files shipped beside the plugin into Unity meshes, textures, materials, sprites and
 * audio clips. LoadMaterial and LoadSprite both build on LoadTexture. Every loader reports bad
 * input by throwing, mostly InvalidDataException, and LoadMesh and LoadPcmWav check each count or
 * chunk size against the stream before they allocate or read.
 */
using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Reads the runtime files shipped beside the plugin. A mesh file is little-endian binary: the
/// vertex count, then per vertex its position, normal (3 floats each) and uv (2 floats), then the
/// index count and the triangle indices (int each). A missing or malformed file throws; the
/// callers catch it.
/// </summary>
internal static class RuntimeAssets
{
    internal static Mesh LoadMesh(string path)
    {
        using BinaryReader reader = new BinaryReader(File.OpenRead(path));
        int vertexCount = reader.ReadInt32();
        // Each vertex takes 32 bytes (eight floats), and the product is taken as a long so it
        // cannot overflow. For example, 1000 vertices need at least 32000 bytes in the file.
        if (vertexCount <= 0 || vertexCount * 32L > reader.BaseStream.Length) throw new InvalidDataException("Bad vertex count in " + path);
        Vector3[] vertices = new Vector3[vertexCount], normals = new Vector3[vertexCount];
        Vector2[] uv = new Vector2[vertexCount];
        for (int i = 0; i < vertexCount; i++)
        {
            vertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            normals[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            uv[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
        }
        int indexCount = reader.ReadInt32();
        // Only whole triangles are accepted, and the index count is checked against the bytes
        // left: 36 indices need 144 more bytes.
        if (indexCount <= 0 || indexCount % 3 != 0 || indexCount * 4L > reader.BaseStream.Length - reader.BaseStream.Position) throw new InvalidDataException("Bad index count in " + path);
        int[] triangles = new int[indexCount];
        for (int i = 0; i < indexCount; i++)
        {
            triangles[i] = reader.ReadInt32();
            // Every index must name an existing vertex, from 0 to vertexCount - 1.
            if (triangles[i] < 0 || triangles[i] >= vertexCount) throw new InvalidDataException("Index out of range in " + path);
        }
        Mesh mesh = new Mesh { name = Path.GetFileNameWithoutExtension(path) };
        mesh.vertices = vertices;
        mesh.normals = normals;
        mesh.uv = uv;
        mesh.triangles = triangles;
        // These bounds are what RuntimeMeshes.GetLocalBounds returns.
        mesh.RecalculateBounds();
        return mesh;
    }

    internal static Texture2D LoadTexture(string png)
    {
        // A 2×2 placeholder, which LoadImage resizes to the decoded image.
        Texture2D texture = new Texture2D(2, 2) { name = Path.GetFileNameWithoutExtension(png) };
        if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(png))) throw new InvalidDataException("Cannot decode " + png);
        return texture;
    }

    internal static Material LoadMaterial(string png)
    {
        Shader shader = Shader.Find("HDRP/Lit") ?? Shader.Find("Standard");
        Texture2D texture = LoadTexture(png);
        Material material = new Material(shader) { name = texture.name, mainTexture = texture };
        // Also sets the texture on _BaseColorMap when the shader has that property, as HDRP's Lit
        // shader does.
        if (material.HasProperty("_BaseColorMap")) material.SetTexture("_BaseColorMap", texture);
        return material;
    }

    internal static Sprite LoadSprite(string png)
    {
        Texture2D texture = LoadTexture(png);
        // The rectangle covers the whole texture, and the pivot is at its centre.
        return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
    }

    /// <summary>16-bit PCM WAV of any rate and channel count.</summary>
    internal static AudioClip LoadPcmWav(string path)
    {
        using BinaryReader reader = new BinaryReader(File.OpenRead(path));
        if (new string(reader.ReadChars(4)) != "RIFF") throw new InvalidDataException("Not RIFF: " + path);
        // The RIFF size is ignored, and chunks are walked up to the real stream length instead.
        reader.ReadUInt32();
        if (new string(reader.ReadChars(4)) != "WAVE") throw new InvalidDataException("Not WAVE: " + path);
        int format = 0, channels = 0, rate = 0, bits = 0;
        byte[] data = null;
        while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
        {
            string id = new string(reader.ReadChars(4));
            uint size = reader.ReadUInt32();
            long next = reader.BaseStream.Position;
            // A chunk's declared size is checked against the bytes left before anything in it is
            // read.
            if (size > reader.BaseStream.Length - next) throw new InvalidDataException("Corrupted WAV chunk " + id);
            if (id == "fmt ") { format = reader.ReadUInt16(); channels = reader.ReadUInt16(); rate = reader.ReadInt32(); reader.ReadUInt32(); reader.ReadUInt16(); bits = reader.ReadUInt16(); }
            else if (id == "data") data = reader.ReadBytes((int)size);
            // The jump is measured from the chunk start, so unread fmt extension bytes are
            // skipped. Odd sizes are padded, so a 17-byte chunk continues 18 bytes on.
            reader.BaseStream.Position = next + size + (size & 1u);
        }
        // Format 1 is plain PCM, and only 16-bit samples are accepted.
        if (format != 1 || bits != 16 || channels < 1 || rate <= 0 || data == null) throw new InvalidDataException("Expected 16-bit PCM: " + path);
        float[] samples = new float[data.Length / 2];
        // Dividing by 32768 maps the samples into [-1, 1): -32768 becomes -1 and 32767 becomes
        // about 0.99997.
        for (int i = 0; i < samples.Length; i++) samples[i] = BitConverter.ToInt16(data, i * 2) / 32768f;
        // The length is given per channel: 8 interleaved stereo samples make 4 frames. Passing
        // false loads the whole clip rather than streaming it.
        AudioClip clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), samples.Length / channels, channels, rate, false);
        clip.SetData(samples, 0);
        return clip;
    }
}
