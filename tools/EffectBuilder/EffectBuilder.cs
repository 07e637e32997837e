// EffectBuilder: writes a MonoGame DesktopGL effect file (.mgfxo, MGFX version 10, OpenGL
// profile) from GLSL pixel shaders and a JSON description of the effect's parameters, samplers
// and techniques. MonoGame's own compiler needs Wine and a Windows DLL on Linux, so the game's
// effects are written directly; the vertex stage stays SpriteBatch's.
//
//   EffectBuilder <effect.json>... -o <output folder> [--validate] [--emit-glsl]
//
// The description (comments allowed):
//   { "parameters": [ { "name": "PageTex", "type": "texture2d" }, { "name": "Brightness", "type": "float" } ],
//     "shaders": [ { "name": "Main", "glsl": "Sprites.glsl", "include": [ "Common.glsl" ], "defines": [ "X" ],
//                    "samplers": [ { "texture": "PageTex", "slot": 1, "state": "PointClamp" } ] } ],
//     "techniques": [ { "name": "Sprites", "pixel": "Main" } ] }
// Types: float, float2, float3, float4, texture2d. State: PointClamp, LinearClamp or none (the
// slot keeps the device's sampler state). Each technique has one pass, P0, pixel shader only.
// Every value parameter takes one register of the uniform array ps_uniforms_vec4 and is reached
// through a #define of its name; each sampler is a sampler2D uniform named after its texture.
// The GLSL is 1.10 (no #version) and reads SpriteBatch's varyings vFrontColor and vTexCoord0.
// --validate runs glslangValidator (Debian glslang-tools) on each shader as written into the file.
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace Synolor.Tools.EffectBuilder;

public static class Program
{
    private const byte Version = 10, OpenGl = 0;
    private const string Uniforms = "ps_uniforms_vec4";

    private sealed record Parameter(string Name, string Type)
    {
        public bool IsTexture => Type == "texture2d";
        public int Columns => Type switch { "float" => 1, "float2" => 2, "float3" => 3, "float4" => 4, _ => 0 };
    }

    private sealed record Sampler(string Texture, int Slot, string? State);
    private sealed record Shader(string Name, string Glsl, string[] Include, string[] Defines, Sampler[] Samplers);
    private sealed record Technique(string Name, string Pixel);

    public static int Main(string[] args)
    {
        var files = new List<string>();
        string output = ".";
        bool validate = false, emit = false;
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "-o": output = args[++i]; break;
                case "--validate": validate = true; break;
                case "--emit-glsl": emit = true; break;
                default: files.Add(args[i]); break;
            }
        }
        if (files.Count == 0)
        {
            Console.Error.WriteLine("usage: EffectBuilder <effect.json>... -o <folder> [--validate] [--emit-glsl]");
            return 2;
        }
        Directory.CreateDirectory(output);
        int failed = 0;
        foreach (string file in files)
        {
            try
            {
                failed += Build(file, output, validate, emit) ? 0 : 1;
            }
            catch (Exception e) when (e is IOException or JsonException or InvalidDataException or KeyNotFoundException)
            {
                Console.Error.WriteLine($"{file}: error: {e.Message}");
                failed++;
            }
        }
        return failed == 0 ? 0 : 1;
    }

    /// <summary>Builds one effect; false when a shader fails the GLSL check.</summary>
    private static bool Build(string file, string output, bool validate, bool emit)
    {
        var options = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
        using var json = JsonDocument.Parse(File.ReadAllText(file), options);
        JsonElement root = json.RootElement;
        string name = Path.GetFileNameWithoutExtension(file);
        string folder = Path.GetDirectoryName(Path.GetFullPath(file))!;

        var parameters = root.GetProperty("parameters").EnumerateArray()
            .Select(p => new Parameter(p.GetProperty("name").GetString()!, p.GetProperty("type").GetString()!)).ToList();
        foreach (var p in parameters)
            if (!p.IsTexture && p.Columns == 0) throw new InvalidDataException($"parameter {p.Name}: unknown type {p.Type}");
        var shaders = root.GetProperty("shaders").EnumerateArray().Select(s => new Shader(
            s.GetProperty("name").GetString()!,
            s.GetProperty("glsl").GetString()!,
            s.TryGetProperty("include", out var inc) ? inc.EnumerateArray().Select(x => x.GetString()!).ToArray() : [],
            s.TryGetProperty("defines", out var d) ? d.EnumerateArray().Select(x => x.GetString()!).ToArray() : [],
            s.TryGetProperty("samplers", out var ss) ? ss.EnumerateArray().Select(x => new Sampler(
                x.GetProperty("texture").GetString()!, x.GetProperty("slot").GetInt32(),
                x.TryGetProperty("state", out var st) ? st.GetString() : null)).ToArray() : [])).ToList();
        var techniques = root.GetProperty("techniques").EnumerateArray().Select(t => new Technique(
            t.GetProperty("name").GetString()!, t.GetProperty("pixel").GetString()!)).ToList();

        // Every value parameter takes one vec4 register of the one constant buffer, in order.
        var values = parameters.Where(p => !p.IsTexture).ToList();
        bool ok = true;
        var sources = new List<string>();
        foreach (var shader in shaders)
        {
            // Source string 0 is the shader's own file, 1.. its includes, so messages name the right file.
            string[] files = [Path.Combine(folder, shader.Glsl), .. shader.Include.Select(i => Path.Combine(folder, i))];
            var source = new StringBuilder(Header(shader, values));
            for (int i = 1; i < files.Length; i++) source.Append($"#line 1 {i}\n").Append(File.ReadAllText(files[i])).Append('\n');
            source.Append("#line 1 0\n").Append(File.ReadAllText(files[0]));
            sources.Add(source.ToString());
            if (emit) File.WriteAllText(Path.Combine(output, $"{name}.{shader.Name}.frag"), source.ToString());
            if (validate) ok &= Validate(files, source.ToString());
        }
        if (!ok) return false;

        var body = new MemoryStream();
        using (var w = new BinaryWriter(body, Encoding.UTF8, leaveOpen: true))
        {
            // Constant buffers: one, holding every value parameter.
            w.Write(values.Count > 0 ? 1 : 0);
            if (values.Count > 0)
            {
                w.Write(Uniforms);
                w.Write((short)(16 * values.Count));
                w.Write(values.Count);
                for (int i = 0; i < values.Count; i++)
                {
                    w.Write(parameters.IndexOf(values[i]));
                    w.Write((ushort)(16 * i));
                }
            }
            // Shaders: pixel only.
            w.Write(shaders.Count);
            for (int s = 0; s < shaders.Count; s++)
            {
                w.Write(false);
                byte[] code = Encoding.ASCII.GetBytes(sources[s]);
                w.Write(code.Length);
                w.Write(code);
                w.Write((byte)shaders[s].Samplers.Length);
                foreach (var sampler in shaders[s].Samplers)
                {
                    int index = parameters.FindIndex(p => p.Name == sampler.Texture && p.IsTexture);
                    if (index < 0) throw new InvalidDataException($"sampler {sampler.Texture}: no such texture parameter");
                    w.Write((byte)0);                 // 2D
                    w.Write((byte)sampler.Slot);      // texture slot
                    w.Write((byte)sampler.Slot);      // sampler slot
                    WriteState(w, sampler.State);
                    w.Write(sampler.Texture);         // the GLSL uniform
                    w.Write((byte)index);
                }
                w.Write((byte)(values.Count > 0 ? 1 : 0));
                if (values.Count > 0) w.Write((byte)0);
                w.Write((byte)0);                     // no attributes
            }
            WriteParameters(w, parameters);
            w.Write(techniques.Count);
            foreach (var t in techniques)
            {
                int pixel = shaders.FindIndex(s => s.Name == t.Pixel);
                if (pixel < 0) throw new InvalidDataException($"technique {t.Name}: no shader {t.Pixel}");
                w.Write(t.Name);
                w.Write(0);                           // annotations
                w.Write(1);                           // one pass
                w.Write("P0");
                w.Write(0);
                w.Write(-1);                          // keep SpriteBatch's vertex shader
                w.Write(pixel);
                w.Write(false);                       // no blend, depth or rasterizer state
                w.Write(false);
                w.Write(false);
            }
        }

        byte[] bytes = body.ToArray();
        using var outFile = File.Create(Path.Combine(output, name + ".mgfxo"));
        using var o = new BinaryWriter(outFile);
        o.Write(Encoding.ASCII.GetBytes("MGFX"));
        o.Write(Version);
        o.Write(OpenGl);
        // MonoGame caches parsed effects by this key, so different bodies need different keys.
        o.Write(Key(bytes));
        o.Write(bytes);
        o.Write(Encoding.ASCII.GetBytes("MGFX"));
        return true;
    }

    /// <summary>What goes in front of each GLSL body: precision, the uniforms, the samplers and
    /// the varyings SpriteBatch's vertex shader writes.</summary>
    private static string Header(Shader shader, List<Parameter> values)
    {
        var h = new StringBuilder();
        h.Append("#ifdef GL_ES\nprecision highp float;\nprecision mediump int;\n#endif\n");
        foreach (string define in shader.Defines) h.Append($"#define {define} 1\n");
        if (values.Count > 0)
        {
            h.Append($"uniform vec4 {Uniforms}[{values.Count}];\n");
            string[] swizzle = ["", ".x", ".xy", ".xyz", ""];
            for (int i = 0; i < values.Count; i++)
                h.Append($"#define {values[i].Name} ({Uniforms}[{i}]{swizzle[values[i].Columns]})\n");
        }
        foreach (var sampler in shader.Samplers) h.Append($"uniform sampler2D {sampler.Texture};\n");
        h.Append("varying vec4 vFrontColor;\nvarying vec4 vTexCoord0;\n");
        return h.ToString();
    }

    private static void WriteState(BinaryWriter w, string? state)
    {
        if (state is null or "none") { w.Write(false); return; }
        byte filter = state switch
        {
            "PointClamp" => 1,                        // TextureFilter.Point
            "LinearClamp" => 0,                       // TextureFilter.Linear
            _ => throw new InvalidDataException($"unknown sampler state {state}"),
        };
        w.Write(true);
        w.Write((byte)1); w.Write((byte)1); w.Write((byte)1);        // Clamp in U, V, W
        w.Write((byte)0); w.Write((byte)0); w.Write((byte)0); w.Write((byte)0);   // border
        w.Write(filter);
        w.Write(4);                                   // MaxAnisotropy (SamplerState's default)
        w.Write(0);                                   // MaxMipLevel
        w.Write(0f);                                  // MipMapLevelOfDetailBias
    }

    private static void WriteParameters(BinaryWriter w, List<Parameter> parameters)
    {
        w.Write(parameters.Count);
        foreach (var p in parameters)
        {
            // Class: Scalar 0, Vector 1, Object 3. Type: Single 3, Texture2D 7.
            w.Write((byte)(p.IsTexture ? 3 : p.Columns == 1 ? 0 : 1));
            w.Write((byte)(p.IsTexture ? 7 : 3));
            w.Write(p.Name);
            w.Write("");                              // semantic
            w.Write(0);                               // annotations
            w.Write((byte)(p.IsTexture ? 0 : 1));     // rows
            w.Write((byte)p.Columns);
            w.Write(0);                               // elements
            w.Write(0);                               // struct members
            for (int i = 0; i < p.Columns; i++) w.Write(0f);
        }
    }

    private static int Key(byte[] bytes)
    {
        // FNV-1a over the body.
        uint hash = 2166136261;
        foreach (byte b in bytes) hash = (hash ^ b) * 16777619;
        return (int)hash;
    }

    /// <summary>Runs glslangValidator on the shader as MonoGame will compile it; its messages name
    /// the body file's lines.</summary>
    private static bool Validate(string[] files, string source)
    {
        string glslPath = files[0];
        string temp = Path.Combine(Path.GetTempPath(), $"effectbuilder-{Environment.ProcessId}-{Path.GetFileNameWithoutExtension(glslPath)}.frag");
        File.WriteAllText(temp, source);
        try
        {
            var start = new ProcessStartInfo("glslangValidator", ["-S", "frag", temp])
            { RedirectStandardOutput = true, RedirectStandardError = true };
            using var process = Process.Start(start)
                ?? throw new IOException("glslangValidator did not start (Debian: apt-get install glslang-tools)");
            string log = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode == 0) return true;
            if (!log.Contains("ERROR: ")) Console.Error.WriteLine($"{glslPath}: error GLSL: {log.Trim()}");
            // "ERROR: 0:12: 'foo' : undeclared identifier" becomes MSBuild's "file(12): error GLSL: ...".
            foreach (string line in log.Split('\n').Where(l => l.StartsWith("ERROR: ")))
            {
                string[] part = line.Split(':', 4);
                if (part.Length < 4 || !int.TryParse(part[1], out int file) || file >= files.Length) continue;
                Console.Error.WriteLine($"{files[file]}({part[2].Trim()}): error GLSL: {part[3].Trim()}");
            }
            return false;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            throw new IOException("glslangValidator was not found (Debian: apt-get install glslang-tools)");
        }
        finally
        {
            File.Delete(temp);
        }
    }
}
