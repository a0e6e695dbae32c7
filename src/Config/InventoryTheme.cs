/*
 * Gathers sprites, fonts, materials and button colors from Valheim's inventory GUI so custom
 * panels can match its look. The constructor searches every child Image, including inactive ones,
 * and takes the first sprite with each expected name, so any sprite that isn't found stays null.
 * Paint then applies a sprite and tint to an Image.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ItemPull;

// Own inventory's sprites/fonts, Valheim-style Image only.
internal sealed class InventoryTheme {
  internal InventoryTheme(InventoryGui gui) {
    var images = gui.GetComponentsInChildren<Image>(true);
    Sprite SpriteNamed(string name) => images.FirstOrDefault(i => i.sprite && i.sprite.name == name)?.sprite;
    // Uses the crafting panel sprite if it exists, otherwise the player-inventory panel sprite.
    Panel = SpriteNamed("woodpanel_crafting_240") ?? SpriteNamed("woodpanel_playerinventory");
    Button = SpriteNamed("button");
    Input = SpriteNamed("InputFieldBackground");
    Row = SpriteNamed("item_background");
    Braid = SpriteNamed("BraidLineHorisontalMedium");
    Separator = SpriteNamed("panel_separator");
    // Falls back to the player-name text when a recipe text field is absent, so both fonts always
    // come from an existing text component.
    var body = gui.m_recipeDecription ? gui.m_recipeDecription : gui.m_playerName;
    var title = gui.m_recipeName ? gui.m_recipeName : gui.m_playerName;
    BodyFont = body.font; BodyMaterial = body.fontSharedMaterial;
    TitleFont = title.font; TitleMaterial = title.fontSharedMaterial;
    ButtonColors = gui.m_craftButton.colors;
  }

  internal readonly Sprite Panel, Button, Input, Row, Braid, Separator;
  internal readonly TMP_FontAsset BodyFont, TitleFont;
  internal readonly Material BodyMaterial, TitleMaterial;
  internal readonly ColorBlock ButtonColors;
  internal readonly Color Gold = new(1f, 0.77f, 0.43f);

  internal static void Paint(Image image, Sprite sprite, Color color) {
    image.sprite = sprite;
    // Nine-slice mode is used only for a non-null sprite with borders. A null or borderless sprite
    // is drawn as Simple.
    image.type = sprite && sprite.border != Vector4.zero ? Image.Type.Sliced : Image.Type.Simple;
    image.color = color;
  }
}
