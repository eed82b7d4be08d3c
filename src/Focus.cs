using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace LiveSeedMap
{
    /// <summary>
    /// What you are looking at right now: an inventory item or recipe while
    /// the inventory is open, otherwise the hovered creature or dropped item.
    /// Prefab is the prefab name the thing was spawned from.
    /// </summary>
    public sealed class FocusTarget
    {
        public string Kind;
        public string Prefab;
    }

    public static class Focus
    {
        private static readonly FieldInfo SelectedRecipeField = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
        private static readonly FieldInfo AvailableRecipesField = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
        private static readonly FieldInfo ContainerGridField = AccessTools.Field(typeof(InventoryGui), "m_containerGrid");

        /// <summary>
        /// True while the player is typing into chat, the console, a text
        /// box or a map pin, or while the menu is open.
        /// </summary>
        public static bool Typing()
        {
            if (Chat.instance && Chat.instance.HasFocus())
            {
                return true;
            }
            return Console.IsVisible() || TextInput.IsVisible() || Minimap.InTextInput() || Menu.IsVisible();
        }

        public static FocusTarget Find()
        {
            var player = Player.m_localPlayer;
            if (!player)
            {
                return null;
            }

            var gui = InventoryGui.instance;
            if (gui && InventoryGui.IsVisible())
            {
                var pointer = ZInput.pointerPosition;
                // The slot lookup takes the pointer's screen position, truncated to whole pixels.
                var cell = new Vector2i((int)pointer.x, (int)pointer.y);
                var gamepad = ZInput.IsExclusiveGamepadActive();
                // The player grid is checked before the container grid. The container grid is only
                // considered while a container is open, and a failed reflected read leaves null,
                // which is skipped.
                foreach (var grid in new[] { gui.m_playerGrid, gui.IsContainerOpen() ? ContainerGridField?.GetValue(gui) as InventoryGrid : null })
                {
                    if (!grid)
                    {
                        continue;
                    }
                    var item = gamepad
                        // The highlighted slot, which follows the stick rather
                        // than the pointer.
                        ? (grid.m_uiGroup && grid.m_uiGroup.IsActive ? grid.GetGamepadSelectedItem() : null)
                        : grid.GetItem(cell);
                    var prefab = ItemPrefab(item);
                    if (prefab != null)
                    {
                        return new FocusTarget { Kind = "item", Prefab = prefab };
                    }
                }

                // With a gamepad the pointer means nothing, so only the selected recipe counts.
                // With a mouse, the hovered row wins over the selection.
                var recipe = (gamepad ? null : HoveredRecipe(gui, pointer)) ?? RecipeOf(SelectedRecipeField?.GetValue(gui));
                if (recipe && recipe.m_item)
                {
                    // Uses the item's object name directly instead of Utils.GetPrefabName.
                    return new FocusTarget { Kind = "item", Prefab = recipe.m_item.gameObject.name };
                }
                return null;
            }

            var creature = player.GetHoverCreature();
            // Hovered players are ignored, so this falls through to a dropped item.
            if (creature && !creature.IsPlayer())
            {
                return new FocusTarget { Kind = "creature", Prefab = Utils.GetPrefabName(creature.gameObject) };
            }
            var dropped = player.GetHoverObject();
            // The hovered object can be a child collider, so the ItemDrop is searched for up the
            // hierarchy.
            var drop = dropped ? dropped.GetComponentInParent<ItemDrop>() : null;
            if (drop)
            {
                return new FocusTarget { Kind = "item", Prefab = Utils.GetPrefabName(drop.gameObject) };
            }
            return null;
        }

        /// <summary>
        /// The recipe row under the pointer, or none. m_availableRecipes is
        /// private, hence the reflection. Each entry holds the row's own
        /// panel object, whose rect is the whole row rather than the icon, so
        /// "hovering" here means anywhere on its line.
        /// </summary>
        private static Recipe HoveredRecipe(InventoryGui gui, Vector3 pointer)
        {
            // The entries' type is not referenced here. Their members are read by name through
            // Property().
            if (!(AvailableRecipesField?.GetValue(gui) is IList pairs))
            {
                return null;
            }
            foreach (var pair in pairs)
            {
                if (!(Property(pair, "InterfaceElement") is GameObject panel) || !panel.activeInHierarchy)
                {
                    continue;
                }
                if (!(panel.transform is RectTransform rect))
                {
                    continue;
                }
                if (RectTransformUtility.RectangleContainsScreenPoint(rect, pointer))
                {
                    return RecipeOf(pair);
                }
            }
            return null;
        }

        private static Recipe RecipeOf(object pair)
        {
            return Property(pair, "Recipe") as Recipe;
        }

        /// <summary>
        /// Returns null when the row is null or has no such property. Non-public properties are
        /// included.
        /// </summary>
        private static object Property(object row, string name)
        {
            return row?
                .GetType()
                .GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?
                .GetValue(row);
        }

        /// <summary>
        /// ItemData.m_dropPrefab is the world prefab of the item. Without
        /// one, the item with the same shared name in ObjectDB stands in.
        /// </summary>
        private static string ItemPrefab(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return null;
            }
            if (item.m_dropPrefab)
            {
                return item.m_dropPrefab.name;
            }
            // A linear scan of ObjectDB; the first item with a matching shared name is taken. The
            // result is null when there is no match or no ObjectDB.
            var sibling = ObjectDB.instance
                ? ObjectDB.instance.m_items.FirstOrDefault(go =>
                {
                    var drop = go ? go.GetComponent<ItemDrop>() : null;
                    return drop != null && drop.m_itemData.m_shared.m_name == item.m_shared.m_name;
                })
                : null;
            return sibling ? sibling.name : null;
        }
    }
}
