using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace EternalMeteor
{
    /// <summary>
    /// Loads the plug-in's own files from its folder: PNG textures and sprites, PCM WAV sounds
    /// and Wavefront OBJ meshes. Each is read once and kept; a file that cannot be loaded is
    /// warned about once and gives null from then on.
    /// </summary>
    internal static class AssetLoader
    {
        private static string s_folder;

        // Keyed by kind and path, so a sprite and a texture of one file are kept apart. A failed
        // load is kept as null, so it is neither tried nor warned about again.
        private static readonly Dictionary<string, UnityEngine.Object> s_cache = new Dictionary<string, UnityEngine.Object>();

        private static readonly char[] s_whitespace = { ' ', '\t', '\r' };

        /// <summary>
        /// Paths given to the loaders are relative to this folder, with '/' between parts.
        /// </summary>
        internal static void Init(string folder)
        {
            s_folder = folder;
            // Whatever was kept came from the old folder.
            s_cache.Clear();
        }

        /// <summary>
        /// A sprite over the whole of a PNG, pivot in the middle; icons are colour, so the
        /// texture is sRGB and bilinear.
        /// </summary>
        internal static Sprite Sprite(string path)
        {
            return Load("Sprite", path, () =>
            {
                // Null when the texture failed, which has already been warned about.
                Texture2D texture = Texture(path, false, false, FilterMode.Bilinear);
                if (texture == null)
                {
                    return null;
                }
                // The type is named in full: inside this class "Sprite" is the method.
                UnityEngine.Sprite sprite = UnityEngine.Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                sprite.name = texture.name;
                return sprite;
            });
        }

        /// <summary>
        /// An 8- or 16-bit PCM WAV of any channel count as a clip held in memory.
        /// </summary>
        internal static AudioClip Clip(string path)
        {
            return Load("Clip", path, () => ParseWav(Path.GetFileNameWithoutExtension(path), File.ReadAllBytes(FullPath(path))));
        }

        /// <summary>
        /// A PNG as a texture with mipmaps. <paramref name="linear"/> is for data that is not
        /// colour (metallic, masks); a normal map holds directions, so it is always loaded linear.
        /// </summary>
        internal static Texture2D Texture(string path, bool linear, bool normalMap, FilterMode filter)
        {
            // A texture can be sampled linear or sRGB, not both, so each setting is kept apart.
            bool linearData = linear || normalMap;
            string kind = "Texture " + (linearData ? "linear " : "sRGB ") + filter;
            return Load(kind, path, () =>
            {
                // Read first, so a missing file leaves no texture behind.
                byte[] bytes = File.ReadAllBytes(FullPath(path));
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linearData);
                if (!ImageConversion.LoadImage(texture, bytes))
                {
                    // The engine keeps an unused texture until it is destroyed.
                    UnityEngine.Object.Destroy(texture);
                    throw new InvalidDataException("not a PNG the engine can decode");
                }
                texture.name = Path.GetFileNameWithoutExtension(path);
                texture.filterMode = filter;
                return texture;
            });
        }

        /// <summary>
        /// A Wavefront OBJ as one mesh, named after the file. Only positions, texture
        /// coordinates, normals and faces are read; groups, objects and materials are ignored.
        /// </summary>
        internal static Mesh Mesh(string path)
        {
            return Load("Mesh", path, () => ParseObj(Path.GetFileNameWithoutExtension(path), File.ReadAllText(FullPath(path))));
        }

        private static T Load<T>(string kind, string path, Func<T> load) where T : UnityEngine.Object
        {
            string key = kind + ":" + path;
            if (s_cache.TryGetValue(key, out UnityEngine.Object cached))
            {
                // A failed load is a true null. An asset Unity has destroyed since only compares
                // equal to null, and is loaded again.
                if (ReferenceEquals(cached, null) || cached != null)
                {
                    return (T)cached;
                }
            }

            T asset = null;
            try
            {
                asset = load();
            }
            catch (Exception e)
            {
                // Missing, unreadable or malformed: every caller copes with null.
                Log.Warning(Log.Assets, $"{path} could not be loaded: {e.Message}");
            }
            s_cache[key] = asset;
            return asset;
        }

        private static string FullPath(string path)
        {
            if (s_folder == null)
            {
                throw new InvalidOperationException("AssetLoader.Init has not been called");
            }
            return Path.Combine(s_folder, path.Replace('/', Path.DirectorySeparatorChar));
        }

        // RIFF chunks: the 'fmt ' and 'data' chunks are read, anything else is skipped.
        private static AudioClip ParseWav(string name, byte[] bytes)
        {
            int UInt16(long at) => bytes[at] | bytes[at + 1] << 8;
            long UInt32(long at) => (uint)(UInt16(at) | UInt16(at + 2) << 16);
            string Id(long at) => Encoding.ASCII.GetString(bytes, (int)at, 4);

            if (bytes.Length < 12 || Id(0) != "RIFF" || Id(8) != "WAVE")
            {
                throw new InvalidDataException("not a RIFF WAVE file");
            }

            int channels = 0;
            int frequency = 0;
            int bits = 0;
            long dataStart = -1;
            long dataLength = 0;
            long position = 12;
            while (position + 8 <= bytes.Length)
            {
                long size = UInt32(position + 4);
                long body = position + 8;
                // A writer that never finished may leave a size past the end of the file.
                long available = Math.Min(size, bytes.Length - body);
                string id = Id(position);
                if (id == "fmt ")
                {
                    if (available < 16)
                    {
                        throw new InvalidDataException("fmt chunk too short");
                    }
                    int format = UInt16(body);
                    if (format != 1)
                    {
                        throw new InvalidDataException($"format {format} is not plain PCM");
                    }
                    channels = UInt16(body + 2);
                    frequency = (int)Math.Min(UInt32(body + 4), int.MaxValue);
                    bits = UInt16(body + 14);
                }
                else if (id == "data" && dataStart < 0)
                {
                    dataStart = body;
                    dataLength = available;
                }
                // Chunks are padded to an even length.
                position = body + size + (size & 1);
            }

            if (channels == 0 || frequency == 0)
            {
                throw new InvalidDataException("no usable fmt chunk");
            }
            if (bits != 8 && bits != 16)
            {
                throw new InvalidDataException($"{bits}-bit samples; only 8 and 16 are read");
            }
            if (dataStart < 0)
            {
                throw new InvalidDataException("no data chunk");
            }

            int sampleBytes = bits / 8;
            // Whole frames only: a cut-off last frame is dropped.
            long frames = dataLength / (sampleBytes * channels);
            if (frames == 0)
            {
                throw new InvalidDataException("no samples");
            }
            float[] samples = new float[frames * channels];
            for (long i = 0; i < samples.Length; i++)
            {
                long at = dataStart + i * sampleBytes;
                // 8-bit samples are unsigned around 128, 16-bit ones signed.
                samples[i] = bits == 8 ? (bytes[at] - 128) / 128f : (short)UInt16(at) / 32768f;
            }

            AudioClip clip = AudioClip.Create(name, (int)frames, channels, frequency, false);
            clip.SetData(samples, 0);
            return clip;
        }

        private static Mesh ParseObj(string name, string text)
        {
            List<Vector3> positions = new List<Vector3>();
            List<Vector2> coordinates = new List<Vector2>();
            List<Vector3> directions = new List<Vector3>();

            // One mesh vertex per distinct position/coordinate/normal triple; -1 where a corner
            // names none.
            Dictionary<(int, int, int), int> corners = new Dictionary<(int, int, int), int>();
            List<Vector3> vertices = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<Vector3> normals = new List<Vector3>();
            List<int> triangles = new List<int>();
            bool everyCornerHasNormal = true;
            List<int> face = new List<int>();

            string[] lines = text.Split('\n');
            for (int line = 0; line < lines.Length; line++)
            {
                string[] parts = lines[line].Split(s_whitespace, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                {
                    continue;
                }

                float Number(int part)
                {
                    if (part >= parts.Length || !float.TryParse(parts[part], NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                    {
                        throw new InvalidDataException($"line {line + 1}: a number is missing or malformed");
                    }
                    return value;
                }

                // 1-based, or negative to count back from the latest element read so far.
                int Index(string reference, int count)
                {
                    int index = -1;
                    if (int.TryParse(reference, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int number))
                    {
                        index = number > 0 ? number - 1 : count + number;
                    }
                    if (index < 0 || index >= count)
                    {
                        throw new InvalidDataException($"line {line + 1}: index '{reference}' does not name an element read so far");
                    }
                    return index;
                }

                switch (parts[0])
                {
                    case "v":
                        positions.Add(new Vector3(Number(1), Number(2), Number(3)));
                        break;
                    case "vt":
                        // The second coordinate may be left out.
                        coordinates.Add(new Vector2(Number(1), parts.Length > 2 ? Number(2) : 0f));
                        break;
                    case "vn":
                        directions.Add(new Vector3(Number(1), Number(2), Number(3)));
                        break;
                    case "f":
                        if (parts.Length < 4)
                        {
                            throw new InvalidDataException($"line {line + 1}: a face needs three corners");
                        }
                        face.Clear();
                        for (int i = 1; i < parts.Length; i++)
                        {
                            // v, v/vt, v//vn or v/vt/vn
                            string[] references = parts[i].Split('/');
                            int v = Index(references[0], positions.Count);
                            int vt = references.Length > 1 && references[1].Length > 0 ? Index(references[1], coordinates.Count) : -1;
                            int vn = references.Length > 2 && references[2].Length > 0 ? Index(references[2], directions.Count) : -1;
                            if (!corners.TryGetValue((v, vt, vn), out int vertex))
                            {
                                vertex = vertices.Count;
                                corners.Add((v, vt, vn), vertex);
                                vertices.Add(positions[v]);
                                uvs.Add(vt >= 0 ? coordinates[vt] : new Vector2(0f, 0f));
                                normals.Add(vn >= 0 ? directions[vn] : Vector3.zero);
                                everyCornerHasNormal &= vn >= 0;
                            }
                            face.Add(vertex);
                        }
                        // A polygon is fanned out from its first corner.
                        for (int i = 2; i < face.Count; i++)
                        {
                            triangles.Add(face[0]);
                            triangles.Add(face[i - 1]);
                            triangles.Add(face[i]);
                        }
                        break;
                }
            }

            if (triangles.Count == 0)
            {
                throw new InvalidDataException("no faces");
            }
            // Unity's default 16-bit index buffer cannot address more.
            if (vertices.Count > 65535)
            {
                throw new InvalidDataException($"{vertices.Count} vertices; at most 65535 are supported");
            }

            Mesh mesh = new Mesh();
            mesh.name = name;
            // Vertices go in before the triangles that index them.
            mesh.vertices = vertices.ToArray();
            mesh.uv = uvs.ToArray();
            if (everyCornerHasNormal)
            {
                mesh.normals = normals.ToArray();
            }
            mesh.triangles = triangles.ToArray();
            if (!everyCornerHasNormal)
            {
                mesh.RecalculateNormals();
            }
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
