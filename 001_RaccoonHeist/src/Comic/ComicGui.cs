/*
 * Builds a flat, ink-outlined IMGUI skin and drawing helpers for the menus. The constructor makes
 * five small bordered textures and clones the default label, button and text-field styles,
 * pointing each style state at one of those textures with Ink text. The static Fill and Panel
 * helpers draw tinted rectangles directly. Dispose destroys the five textures that the styles
 * still reference, so the styles should not be drawn after it. GUI.skin is read during
 * construction, so the object must be built from inside an OnGUI call.
 */
using System;
using UnityEngine;

namespace RaccoonHeist.Comic
{
    /// <summary>Procedural print-style menu shell: ink outlines, flat pop colours and offset shadows.</summary>
    public sealed class ComicGui : IDisposable
    {
        /// <summary>
        /// Shared palette: Ink is used for outlines, shadows and all text, and Paper is the light
        /// fill behind hover and secondary buttons.
        /// </summary>
        public static readonly Color Ink = new(0.065f, 0.075f, 0.12f), Paper = new(0.965f, 0.947f, 0.886f), Yellow = new(1f, 0.83f, 0.23f), Red = new(0.9f, 0.22f, 0.18f);
        public readonly GUIStyle Title, Body, Caption, Button, Secondary, Field, Hud;
        readonly Texture2D normal, hover, pressed, field, focus;

        public ComicGui(Font displayFont = null)
        {
            normal = Tile(Yellow); hover = Tile(Paper); pressed = Tile(new Color(.94f, .56f, .2f)); field = Tile(new Color(1f, .99f, .95f)); focus = Tile(new Color(1f, .9f, .57f));
            Title = new GUIStyle(GUI.skin.label) { fontSize = 42, fontStyle = FontStyle.BoldAndItalic, alignment = TextAnchor.MiddleCenter, normal = { textColor = Ink } };
            Body = new GUIStyle(GUI.skin.label) { fontSize = 15, wordWrap = true, normal = { textColor = Ink } };
            Caption = new GUIStyle(Body) { fontSize = 11, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            Hud = new GUIStyle(Body) { fontSize = 13, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(14, 12, 6, 6) };
            // The 2-pixel border matches the 2-pixel ink frame baked into each tile, so nine-slice
            // scaling stretches only the inner fill and keeps the outline crisp at any button
            // size.
            Button = new GUIStyle(GUI.skin.button) { fontSize = 16, fontStyle = FontStyle.Bold, border = new RectOffset(2, 2, 2, 2), padding = new RectOffset(12, 12, 7, 7), margin = new RectOffset(0, 0, 4, 4) };
            SetState(Button.normal, normal); SetState(Button.hover, hover); SetState(Button.active, pressed); SetState(Button.focused, focus);
            // Secondary copies every Button state, then swaps only its idle background to the
            // paper tile. Because it is copied before the display font is applied below, it keeps
            // the skin's default font.
            Secondary = new GUIStyle(Button) { fontSize = 14 }; SetState(Secondary.normal, hover);
            Field = new GUIStyle(GUI.skin.textField) { fontSize = 16, border = new RectOffset(2, 2, 2, 2), padding = new RectOffset(10, 10, 5, 5), margin = new RectOffset(0, 6, 3, 3) };
            SetState(Field.normal, field); SetState(Field.hover, field); SetState(Field.focused, focus); SetState(Field.active, focus);
            // A supplied display font replaces the bold or italic emphasis on Title and Button
            // only; the other styles keep the skin font.
            if (displayFont != null) { Title.font = displayFont; Title.fontStyle = FontStyle.Normal; Button.font = displayFont; Button.fontStyle = FontStyle.Normal; }
        }

        static void SetState(GUIStyleState state, Texture2D texture) { state.background = texture; state.textColor = Ink; }

        static Texture2D Tile(Color fill)
        {
            var texture = new Texture2D(8, 8, TextureFormat.RGBA32, false) { name = "Comic GUI panel", hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Point };
            var pixels = new Color[64];
            // A pixel is ink when x or y is 0, 1, 6 or 7, leaving a 4x4 fill in the centre. For
            // example (1,4) is ink and (3,4) is fill.
            for (int y = 0; y < 8; y++) for (int x = 0; x < 8; x++) pixels[y * 8 + x] = x < 2 || y < 2 || x > 5 || y > 5 ? Ink : fill;
            // Apply uploads without mipmaps and marks the texture unreadable, which frees its CPU
            // copy because the pixels never change.
            texture.SetPixels(pixels); texture.Apply(false, true); return texture;
        }

        /// <summary>
        /// Tints Unity's white texture through GUI.color and then restores the previous colour, so
        /// later GUI calls are not affected.
        /// </summary>
        public static void Fill(Rect rect, Color color) { var old = GUI.color; GUI.color = color; GUI.DrawTexture(rect, Texture2D.whiteTexture); GUI.color = old; }

        public static void Panel(Rect rect, Color fill, bool shadow = true)
        {
            // Draw order matters: shadow, then ink, then an inset fill, producing a 2-pixel
            // outline. For example, rect (10,10,100,40) puts the shadow at (15,16,100,40) and the
            // fill at (12,12,96,36).
            if (shadow) Fill(new Rect(rect.x + 5, rect.y + 6, rect.width, rect.height), Ink);
            Fill(rect, Ink);
            Fill(new Rect(rect.x + 2, rect.y + 2, rect.width - 4, rect.height - 4), fill);
        }

        public void Dispose() { UnityEngine.Object.Destroy(normal); UnityEngine.Object.Destroy(hover); UnityEngine.Object.Destroy(pressed); UnityEngine.Object.Destroy(field); UnityEngine.Object.Destroy(focus); }
    }
}
