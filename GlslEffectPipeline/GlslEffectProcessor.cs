// Turns a .glfx effect (see GlslEffectImporter) into MonoGame's compiled effect format (MGFX, OpenGL profile).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Graphics;
using Microsoft.Xna.Framework.Content.Pipeline.Processors;

namespace GlslEffectPipeline
{
    /// <summary>
    /// Processing runs in three stages: the declaration lines are parsed into parameters, shaders
    /// and techniques; each shader's GLSL is then completed with its declarations and gets a
    /// constant buffer if it uses any parameter; finally everything is written into a binary body,
    /// which is wrapped in a header and a trailer.
    /// </summary>
    [ContentProcessor(DisplayName = "GLSL Effect Processor")]
    public class GlslEffectProcessor : ContentProcessor<EffectContent, CompiledEffectContent>
    {
        /// <summary>
        /// These are indexes into Types; a Param's Type is its position in that array.
        /// </summary>
        const int Matrix = 4, Texture = 5;
        /// <summary>
        /// float to float4 sit at indexes 0 to 3, so Type + 1 is the component count.
        /// </summary>
        static readonly string[] Types = { "float", "float2", "float3", "float4", "float4x4", "texture" };
        /// <summary>
        /// Indexed by Type, this narrows a vec4 register to the components a float, float2 or
        /// float3 needs; float4 and float4x4 use the whole register.
        /// </summary>
        static readonly string[] Swizzles = { ".x", ".xy", ".xyz", "", "" };
        static readonly string[] Usages = { "Position", "Color", "TextureCoordinate", "Normal", "Binormal", "Tangent",
            "BlendIndices", "BlendWeight", "Depth", "Fog", "PointSize", "Sample", "TessellateFactor" };

        /// <summary>
        /// Count 0 means the parameter is not an array.
        /// </summary>
        class Param { public string Name; public int Type, Count; }
        /// <summary>
        /// Attributes and Samplers keep the whole split declaration line: [1] is the GLSL name, [2]
        /// is the usage or texture parameter, and [3], if present, is the usage index or slot.
        /// </summary>
        class Shader { public string Name, Glsl = ""; public bool IsVertex; public List<string[]> Attributes = new(), Samplers = new(); }
        class Technique { public string Name; public List<string[]> Passes = new(); }
        class Buffer { public string Name; public int Size; public List<(int Param, int Offset)> Entries = new(); }

        public override CompiledEffectContent Process(EffectContent input, ContentProcessorContext context)
        {
            var prms = new List<Param>();
            var shaders = new List<Shader>();
            var techs = new List<Technique>();
            // CRLF input is normalized so that no line keeps a trailing '\r'.
            var lines = input.EffectCode.Replace("\r", "").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                // A null separator splits on any whitespace.
                var w = lines[i].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0 || w[0].StartsWith("//"))
                    continue;
                // The glsl case advances i, so the declaration's own line is kept for the error
                // message.
                int start = i;
                try
                {
                    switch (w[0])
                    {
                        case "vs": case "ps": shaders.Add(new Shader { Name = w[1], IsVertex = w[0] == "vs" }); break;
                        // An attribute, sampler or glsl line that comes before any vs or ps makes
                        // Last() throw, and the catch below reports it with its line.
                        case "attribute": shaders.Last().Attributes.Add(w); break;
                        case "sampler": shaders.Last().Samplers.Add(w); break;
                        // This reads until a line that trims to "end"; if that line is missing,
                        // the index runs past the array and the error names the glsl line.
                        case "glsl": while (lines[++i].Trim() != "end") shaders.Last().Glsl += lines[i] + "\n"; break;
                        case "technique": techs.Add(new Technique { Name = w[1] }); break;
                        case "pass": techs.Last().Passes.Add(w.Length == 4 ? w : throw new FormatException("expected pass Name VertexShader PixelShader")); break;
                        default:
                            // Splits a name with an optional count: "float2 Offsets[15]" gives
                            // Name Offsets, Type 1, Count 15.
                            var m = Regex.Match(w[1], @"^(\w+)(?:\[(\d+)\])?$");
                            var p = new Param { Name = m.Groups[1].Value, Type = Array.IndexOf(Types, w[0]), Count = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0 };
                            // Rejects an unknown type, a malformed name, extra words, and arrays
                            // of float4x4 or texture; a declaration with no name throws earlier,
                            // when w[1] is read.
                            if (p.Type < 0 || !m.Success || w.Length > 2 || (p.Count > 0 && p.Type >= Matrix))
                                throw new FormatException("unknown declaration");
                            prms.Add(p);
                            break;
                    }
                }
                catch (Exception e)
                {
                    // Any failure while parsing, including an index or format error, is reported
                    // with its 1-based line and the trimmed text of that line.
                    throw new InvalidContentException("Line " + (start + 1) + " '" + lines[start].Trim() + "': " + e.Message, input.Identity);
                }
            }

            var buffers = new List<Buffer>();
            // Shaders are completed in declaration order, and a buffer is appended only for a
            // shader that uses a parameter, so each returned buffer index is its position in
            // buffers.
            var code = shaders.Select(s => Complete(s, prms, buffers, input.Identity)).ToList();

            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms);
            // Each buffer is written as its name, its size in bytes, and its entries as parameter
            // index and byte offset.
            bw.Write(buffers.Count);
            foreach (var b in buffers)
            {
                bw.Write(b.Name);
                bw.Write((short)b.Size);
                bw.Write(b.Entries.Count);
                foreach (var e in b.Entries)
                {
                    bw.Write(e.Param);
                    bw.Write((ushort)e.Offset);
                }
            }
            bw.Write(shaders.Count);
            for (int s = 0; s < shaders.Count; s++)
            {
                bw.Write(shaders[s].IsVertex);
                // The length is written as an int before the raw ASCII bytes, which carry no
                // prefix of their own.
                bw.Write(Encoding.ASCII.GetByteCount(code[s].Glsl));
                bw.Write(Encoding.ASCII.GetBytes(code[s].Glsl));
                bw.Write((byte)shaders[s].Samplers.Count);
                foreach (var sm in shaders[s].Samplers)
                {
                    // A sampler resolves to the index of a texture-typed parameter with that name;
                    // a float parameter of the same name does not match.
                    int param = prms.FindIndex(p => p.Name == sm[2] && p.Type == Texture);
                    if (param < 0)
                        throw new InvalidContentException("Sampler " + sm[1] + ": no texture parameter " + sm[2], input.Identity);
                    // The slot defaults to 0, and it must parse as a byte.
                    byte slot = sm.Length > 3 ? byte.Parse(sm[3]) : (byte)0;
                    bw.Write((byte)0);
                    bw.Write(slot);
                    bw.Write(slot);
                    bw.Write(false);
                    bw.Write(sm[1]);
                    bw.Write((byte)param);
                }
                // Each shader refers to zero buffers or one buffer, given by its index.
                bw.Write((byte)(code[s].Buffer < 0 ? 0 : 1));
                if (code[s].Buffer >= 0)
                    bw.Write((byte)code[s].Buffer);
                bw.Write((byte)shaders[s].Attributes.Count);
                foreach (var a in shaders[s].Attributes)
                {
                    // The attribute's position in Usages is the value written as its usage byte,
                    // so the order of that array decides which usage is stored.
                    int usage = Array.IndexOf(Usages, a[2]);
                    if (usage < 0)
                        throw new InvalidContentException("Attribute " + a[1] + ": unknown VertexElementUsage " + a[2], input.Identity);
                    bw.Write(a[1]);
                    bw.Write((byte)usage);
                    bw.Write(a.Length > 3 ? byte.Parse(a[3]) : (byte)0);
                    bw.Write((short)0);
                }
            }
            // Parameters go out in declaration order, which is the order the buffer entries and
            // samplers index into.
            bw.Write(prms.Count);
            foreach (var p in prms)
                WriteParam(bw, p.Type, p.Name, p.Count);
            bw.Write(techs.Count);
            foreach (var t in techs)
            {
                bw.Write(t.Name);
                bw.Write(0);
                bw.Write(t.Passes.Count);
                foreach (var p in t.Passes)
                {
                    bw.Write(p[1]);
                    bw.Write(0);
                    // A "-" shader gives index -1.
                    bw.Write(FindShader(shaders, p[2], true, input.Identity));
                    bw.Write(FindShader(shaders, p[3], false, input.Identity));
                    bw.Write(false);
                    bw.Write(false);
                    bw.Write(false);
                }
            }

            // The body is finished before the header is written, because the header holds a hash
            // of the body.
            var body = ms.ToArray();
            var outStream = new MemoryStream();
            var ow = new BinaryWriter(outStream);
            ow.Write("MGFX"u8);
            ow.Write((byte)10);
            ow.Write((byte)0);
            // BitConverter reads the first four bytes of the 32-byte SHA-256 hash as the int.
            ow.Write(BitConverter.ToInt32(SHA256.HashData(body)));
            ow.Write(body);
            ow.Write("MGFX"u8);
            return new CompiledEffectContent(outStream.ToArray());
        }

        // Adds the declarations and a constant buffer of the parameters the shader uses; a vertex shader gets posFixup.
        static (string Glsl, int Buffer) Complete(Shader sh, List<Param> prms, List<Buffer> buffers, ContentIdentity id)
        {
            // One buffer per stage name; reg counts the vec4 registers used so far.
            var buffer = new Buffer { Name = sh.IsVertex ? "vs_uniforms_vec4" : "ps_uniforms_vec4" };
            var head = new StringBuilder();
            var body = sh.Glsl;
            int reg = 0;
            for (int p = 0; p < prms.Count; p++)
            {
                var pr = prms[p];
                // A parameter is included only if its name occurs as a whole word in this shader's
                // code; textures never take registers.
                if (pr.Type == Texture || !Regex.IsMatch(body, @"\b" + pr.Name + @"\b"))
                    continue;
                // Each register is a vec4 of 16 bytes, so the byte offset is reg * 16.
                buffer.Entries.Add((p, reg * 16));
                string c = buffer.Name;
                if (pr.Count > 0)
                    body = ReplaceIndexed(body, pr.Name, c + "[" + reg + "+(", ")]" + Swizzles[pr.Type]);
                else if (pr.Type == Matrix)
                    head.Append($"#define {pr.Name} mat4({c}[{reg}], {c}[{reg + 1}], {c}[{reg + 2}], {c}[{reg + 3}])\n");
                else
                    head.Append($"#define {pr.Name} {c}[{reg}]{Swizzles[pr.Type]}\n");
                // For example, float4x4 World then float Scale: World takes registers 0 to 3 and
                // Scale takes register 4, so reg ends at 5 and the buffer size is 80 bytes.
                reg += pr.Type == Matrix ? 4 : Math.Max(pr.Count, 1);
            }
            if (reg > 0)
            {
                // The register count is known only after the loop, so the uniform array is put at
                // the front of the head afterwards.
                head.Insert(0, $"uniform vec4 {buffer.Name}[{reg}];\n");
                buffer.Size = reg * 16;
                buffers.Add(buffer);
            }
            foreach (var s in sh.Samplers)
                head.Append($"uniform sampler2D {s[1]};\n");
            if (sh.IsVertex)
            {
                head.Append("uniform vec4 posFixup;\n");
                foreach (var a in sh.Attributes)
                    head.Append($"attribute vec4 {a[1]};\n");
                // A vertex shader must define main, because its main is wrapped below.
                if (!Regex.IsMatch(body, @"\bmain\s*\("))
                    throw new InvalidContentException("Shader " + sh.Name + " has no main()", id);
                // Every "main(" becomes "main0(", and the new main calls it and then adjusts
                // gl_Position: y is scaled by posFixup.y, xy is shifted by posFixup.zw times w,
                // and z is mapped from 0..w to -w..w (for example, z 0 gives -w).
                body = Regex.Replace(body, @"\bmain\s*\(", "main0(") + "void main()\n{\n    main0();\n" +
                    "    gl_Position.y = gl_Position.y * posFixup.y;\n    gl_Position.xy += posFixup.zw * gl_Position.ww;\n" +
                    "    gl_Position.z = gl_Position.z * 2.0 - gl_Position.w;\n}\n";
            }
            // The buffer was just appended, so its index is buffers.Count - 1.
            return (head + body, reg > 0 ? buffers.Count - 1 : -1);
        }

        // Rewrites every Name[index] as prefix + index + suffix.
        static string ReplaceIndexed(string s, string name, string prefix, string suffix)
        {
            var re = new Regex(@"\b" + name + @"\s*\[");
            for (var m = re.Match(s); m.Success; m = re.Match(s, m.Index + 1))
            {
                // Counts bracket depth to find the matching ']', so a nested index such as
                // Offsets[idx[1]] stays whole; end finishes one past that ']'.
                int depth = 1, end = m.Index + m.Length;
                for (; depth > 0; end++)
                    depth += s[end] == '[' ? 1 : s[end] == ']' ? -1 : 0;
                // With prefix c[2+( and suffix )].xy, Offsets[i+1] becomes c[2+(i+1)].xy; because
                // the string is rebuilt, the search resumes just after the match's start.
                s = s[..m.Index] + prefix + s[(m.Index + m.Length)..(end - 1)] + suffix + s[end..];
            }
            return s;
        }

        static int FindShader(List<Shader> shaders, string name, bool vertex, ContentIdentity id)
        {
            // Both the name and the stage must match, so a vertex shader and a pixel shader may
            // share a name.
            int i = shaders.FindIndex(s => s.Name == name && s.IsVertex == vertex);
            if (i < 0 && name != "-")
                throw new InvalidContentException("Pass uses an unknown " + (vertex ? "vertex" : "pixel") + " shader " + name, id);
            return i;
        }

        static void WriteParam(BinaryWriter bw, int type, string name, int count)
        {
            // Textures get 0x0, float4x4 gets 4x4, and float to float4 get 1 row of Type + 1
            // columns, so float3 gives 1x3.
            int rows = type == Texture ? 0 : type == Matrix ? 4 : 1, cols = type == Texture ? 0 : Math.Min(type + 1, 4);
            // Writes 3 for a texture, 2 for a matrix, 0 for float and 1 for float2 to float4.
            bw.Write((byte)(type == Texture ? 3 : type == Matrix ? 2 : type == 0 ? 0 : 1));
            bw.Write((byte)(type == Texture ? 7 : 3));
            bw.Write(name);
            bw.Write("");
            bw.Write(0);
            bw.Write((byte)rows);
            bw.Write((byte)cols);
            // Each array element is written through a recursive call, as an unnamed, non-array
            // parameter of the same type.
            bw.Write(count);
            for (int i = 0; i < count; i++)
                WriteParam(bw, type, "", 0);
            bw.Write(0);
            // Only non-array parameters carry rows * cols zero floats as initial data (16 for a
            // float4x4, none for a texture).
            if (count == 0)
                for (int i = 0; i < rows * cols; i++)
                    bw.Write(0f);
        }
    }
}
