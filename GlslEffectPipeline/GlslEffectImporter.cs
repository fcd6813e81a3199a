// Reads a .glfx file: an effect written in GLSL, packed into MGFX (OpenGL) by GlslEffectProcessor.
// One declaration per line; blank lines and lines starting with // are skipped (outside glsl blocks).
//   float|float2|float3|float4|float4x4|texture Name      a parameter; float..float4 may be an array: float2 Offsets[15]
//   vs Name  /  ps Name                                   starts a vertex / pixel shader; the lines below belong to it
//   attribute glslName Usage [index]                      (vs) input bound to VertexElementUsage and usage index (0)
//   sampler glslName TextureParameter [slot]              a sampler2D reading that texture parameter on texture slot (0);
//                                                         in a SpriteBatch effect slot 0 gets the sprite's texture
//   glsl  ...GLSL 1.10 lines...  end                      the shader's code, with a void main()
//   technique Name                                        followed by its passes:
//   pass Name VertexShader PixelShader                    "-" for no vertex shader (SpriteBatch effects, which must
//                                                         read varying vec4 vTexCoord0; varying vec4 vFrontColor;)
// The processor declares the attributes (vec4), the samplers, the parameters and posFixup, so the GLSL only uses them
// by name: float..float4 as float..vec4, float4x4 as mat4 (write v * World like HLSL's mul(v, World)), arrays as
// Name[i]. A shader gets the parameters whose names occur in its code.
using System.IO;
using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Graphics;

namespace GlslEffectPipeline
{
    [ContentImporter(".glfx", DisplayName = "GLSL Effect Importer", DefaultProcessor = nameof(GlslEffectProcessor))]
    public class GlslEffectImporter : ContentImporter<EffectContent>
    {
        public override EffectContent Import(string filename, ContentImporterContext context)
        {
            return new EffectContent { EffectCode = File.ReadAllText(filename), Identity = new ContentIdentity(filename) };
        }
    }
}
