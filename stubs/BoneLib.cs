// Stand-in for the game's helper and in-game menu library: the player's head and a menu of pages
// that holds its elements in memory, so a host can show the open page and select an element.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        /// <summary>The player's head; null outside a level.</summary>
        public static Transform Head { get; set; }
    }
}

namespace BoneLib.BoneMenu
{
    public sealed class Page
    {
        /// <summary>The menu's root page, set by the host once the menu exists.</summary>
        public static Page Root { get; set; }

        /// <summary>maxElements is kept for the callers' sake; this stand-in never splits a page.</summary>
        public Page(Page parent, string name, Color color, int maxElements)
        {
            Parent = parent;
            Name = name;
        }

        public string Name { get; }
        public Page Parent { get; }
        public List<Element> Elements { get; } = new();

        /// <summary>A child page; with createLink its parent gets an element that opens it.</summary>
        public Page CreatePage(string name, Color color, int maxElements, bool createLink)
        {
            var page = new Page(this, name, color, maxElements);
            if (createLink) CreateFunction(name, color, () => Menu.OpenPage(page));
            return page;
        }

        public StringElement CreateString(string name, Color color, string startValue, Action<string> callback) =>
            Add(new StringElement { ElementName = name, Value = startValue, Callback = callback });

        public FunctionElement CreateFunction(string name, Color color, Action action) =>
            Add(new FunctionElement { ElementName = name, Action = action });

        private T Add<T>(T element) where T : Element
        {
            Elements.Add(element);
            return element;
        }
    }

    public abstract class Element
    {
        public string ElementName { get; set; }
        public string Tooltip { get; private set; }

        public void SetTooltip(string tooltip) => Tooltip = tooltip;
    }

    public sealed class FunctionElement : Element
    {
        /// <summary>Runs when the element is selected.</summary>
        public Action Action { get; set; }
    }

    public sealed class StringElement : Element
    {
        public string Value { get; set; }

        /// <summary>Runs with the new text when the player enters one.</summary>
        public Action<string> Callback { get; set; }
    }

    public static class Menu
    {
        public static Page CurrentPage { get; private set; }

        public static void OpenPage(Page page) => CurrentPage = page;
    }
}
