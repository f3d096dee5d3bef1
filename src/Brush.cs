/*
 * Defines the fixed set of drawing brushes, grouped as Ink, Pencil, Paint and Texture, and lets
 * callers look one up by id. A brush is either strand based (strand count, radius, pitch, jitter,
 * grain) or stamped from a named tip texture (tip, spacing, rotation), and the fields of the other
 * kind keep their defaults.
 */

namespace ChartroomAtSea
{
    internal sealed class Brush
    {
        public readonly string Id, Name, Group;
        public readonly int Strands;
        public readonly float Radius, Pitch, Jitter, Grain, Opacity;
        public readonly string Tip;
        public readonly float Spacing;
        public readonly bool Rotate;
        /// <summary>
        /// Strand brush: Tip stays null, Spacing is 0 and Rotate is false.
        /// </summary>
        private Brush(string id, string name, string group, int strands, float radius, float pitch, float jitter, float grain, float opacity)
        { Id = id; Name = name; Group = group; Strands = strands; Radius = radius; Pitch = pitch; Jitter = jitter; Grain = grain; Opacity = opacity; }
        /// <summary>
        /// Tip brush: Strands stays 0, and Radius, Pitch, Jitter and Grain stay 0.
        /// </summary>
        private Brush(string id, string name, string group, string tip, float spacing, float opacity, bool rotate)
        { Id = id; Name = name; Group = group; Tip = tip; Spacing = spacing; Opacity = opacity; Rotate = rotate; }
        /// <summary>
        /// Opacity ranges from 0.32 for the highlighter to 1. Ids are expected to be unique because
        /// Find returns the first match.
        /// </summary>
        public static readonly Brush[] All = {
            new Brush("fine","Fine liner","Ink",1,.19f,0,0,0,1),
            new Brush("fountain","Fountain pen","Ink",1,.48f,0,0,.035f,1),
            new Brush("calligraphy","Calligraphy","Ink",1,.56f,0,0,0,1),
            new Brush("highlighter","Highlighter","Ink",1,.675f,0,0,0,.32f),
            new Brush("mechanical","Mechanical","Pencil",1,.14f,0,.04f,.12f,.73f),
            new Brush("sketch","Hard sketch","Pencil",3,.087f,.145f,.13f,.57f,.68f),
            new Brush("graphite","Soft graphite","Pencil",6,.12f,.15f,.17f,.55f,.65f),
            new Brush("charcoal","Charcoal","Pencil","chalk",.13f,.64f,true),
            new Brush("round","Round","Paint",1,.5f,0,0,0,1),
            new Brush("flat","Flat","Paint",1,.55f,0,0,.06f,.92f),
            new Brush("bristle","Dry bristle","Paint","bristle",.085f,.87f,false),
            new Brush("dry-ink","Dry ink","Paint","bristles_compact_mini",.075f,.88f,false),
            new Brush("stipple","Stippling","Texture","bristles_circle_medium",.35f,1f,true),
            new Brush("sponge","Sponge","Texture","chalk_sparse",.24f,.85f,true),
            new Brush("splatter","Splatter","Texture","splat_dots",.72f,1f,true),
            new Brush("rake","Rough rake","Texture",4,.052f,.29f,.05f,.38f,.95f)
        };
        /// <summary>
        /// Linear scan with ordinal equality; returns null when no brush has the id.
        /// </summary>
        public static Brush Find(string id)
        {
            for (int i = 0; i < All.Length; i++)
                if (All[i].Id == id) return All[i];
            return null;
        }
    }
}
