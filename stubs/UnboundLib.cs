// Stand-in for UnboundLib: credits and mod settings pages (built at once with the given builder, in
// the layout that the real menus have: a page holds "Group", its items and "Group/Back", and a menu's
// list button is named after its text), and RPCs that run the target actors' [UnboundRPC] method in
// this process as each of those clients in turn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnboundLib.Utils.UI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnboundLib
{
    public static class Unbound
    {
        public static readonly Dictionary<string, string[][]> Credits = new();
        private static GameObject modOptionsMenu;

        /// <summary>The page that lists every mod's settings page.</summary>
        public static GameObject ModOptionsMenu
        {
            get
            {
                if (modOptionsMenu == null)
                {
                    var canvas = new GameObject("UnboundMenus", typeof(RectTransform), typeof(Canvas));
                    modOptionsMenu = MenuHandler.NewPage("MODS", canvas);
                }
                return modOptionsMenu;
            }
        }

        public static void RegisterCredits(string modName, string[] credits = null, string[] linkTexts = null, string[] linkURLs = null)
        {
            Credits[modName] = new[] { credits, linkTexts, linkURLs };
        }

        public static void RegisterMenu(string name, UnityAction menuOpenAction, Action<GameObject> menuBuilder, GameObject parentForMenu = null, bool showInPauseMenu = false)
        {
            GameObject parent = parentForMenu ?? ModOptionsMenu;
            int first = MenuHandler.pages.Count;
            GameObject page = MenuHandler.CreateMenu(name, menuOpenAction, parent, 60, true, false, parent.transform.parent.gameObject);
            menuBuilder(page);
            foreach (GameObject built in MenuHandler.pages.Skip(first)) built.SetActive(false);
        }
    }
}

namespace UnboundLib.Utils.UI
{
    public static class MenuHandler
    {
        internal static readonly List<GameObject> pages = new();

        internal static GameObject NewPage(string name, GameObject parent)
        {
            var page = new GameObject(name, typeof(RectTransform));
            page.transform.SetParent(parent.transform, false);
            new GameObject("Group", typeof(RectTransform)).transform.SetParent(page.transform, false);
            pages.Add(page);
            return page;
        }

        // Items stack down their page's Group, each as high as its font size.
        private static GameObject Item(string name, GameObject parent, int fontSize, params Type[] components)
        {
            var item = new GameObject(name, components.Prepend(typeof(RectTransform)).ToArray());
            Transform group = parent.transform.Find("Group");
            float y = group.childCount == 0 ? 0 : group.GetChild(group.childCount - 1).localPosition.y - fontSize;
            item.transform.SetParent(group, false);
            item.transform.localPosition = new Vector3(0, y, 0);
            ((RectTransform)item.transform).sizeDelta = new Vector2(600, fontSize);
            return item;
        }

        private static TextMeshProUGUI Label(GameObject item, string text, int fontSize, bool forceUpper, Color? color)
        {
            var label = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            label.transform.SetParent(item.transform, false);
            label.text = forceUpper ? text.ToUpper() : text;
            label.fontSize = fontSize;
            label.color = color ?? Color.white;
            return label;
        }

        /// <summary>
        /// The font, fontMaterial and alignmentOptions arguments are ignored in this stub, here and
        /// in CreateButton and CreateToggle, whereas UnboundLib applies to the label any of them
        /// that are given.
        /// </summary>
        public static GameObject CreateText(string text, GameObject parent, out TextMeshProUGUI uGUI, int fontSize = 34, bool forceUpper = true, Color? color = null, TMP_FontAsset font = null, Material fontMaterial = null, TextAlignmentOptions? alignmentOptions = null)
        {
            GameObject item = Item("Text", parent, fontSize);
            uGUI = Label(item, text, fontSize, forceUpper, color);
            return item;
        }

        public static GameObject CreateButton(string text, GameObject parent, UnityAction onClickAction = null, int fontSize = 30, bool forceUpper = true, Color? color = null, TMP_FontAsset font = null, Material fontMaterial = null, TextAlignmentOptions? alignmentOptions = null)
        {
            GameObject item = Item(text, parent, fontSize, typeof(Button));
            Button button = item.GetComponent<Button>();
            button.targetGraphic = Label(item, text, fontSize, forceUpper, color);
            if (onClickAction != null) button.onClick.AddListener(onClickAction);
            return item;
        }

        public static GameObject CreateMenu(string text, UnityAction onClickAction, GameObject parentForMenu, int size = 50, bool forceUpper = true, bool setBarHeight = false, GameObject parentForPage = null)
        {
            GameObject page = NewPage(text, parentForPage ?? parentForMenu.transform.parent.gameObject);
            CreateButton("Back", page, () =>
            {
                page.SetActive(false);
                parentForMenu.SetActive(true);
            });
            CreateButton(text, parentForMenu, () =>
            {
                parentForMenu.SetActive(false);
                page.SetActive(true);
                onClickAction?.Invoke();
            }, size, forceUpper);
            return page;
        }

        public static GameObject CreateToggle(bool value, string text, GameObject parent, UnityAction<bool> onValueChangedAction = null, int fontSize = 50, bool forceUpper = true, Color? color = null, TMP_FontAsset font = null, Material fontMaterial = null, TextAlignmentOptions? alignmentOptions = null)
        {
            GameObject item = Item(text, parent, fontSize, typeof(Toggle));
            Label(item, text, fontSize, forceUpper, color);
            Toggle toggle = item.GetComponent<Toggle>();
            toggle.isOn = value;
            if (onValueChangedAction != null) toggle.onValueChanged.AddListener(onValueChangedAction);
            return item;
        }

        public static GameObject CreateInputField(string defaultText, int fontSize, GameObject parent, UnityAction<string> onValueChangedAction)
        {
            GameObject item = Item("InputField", parent, fontSize);
            var field = new GameObject("Field", typeof(RectTransform), typeof(TMP_InputField)).GetComponent<TMP_InputField>();
            field.transform.SetParent(item.transform, false);
            field.text = defaultText;
            field.onValueChanged.AddListener(onValueChangedAction);
            return item;
        }

        public static GameObject CreateSlider(string text, GameObject parent, int fontSize, float minValue, float maxValue, float defaultValue, UnityAction<float> onValueChangedAction, out Slider slider, bool wholeNumbers = false, Color? color = null)
        {
            GameObject item = Item(text, parent, fontSize, typeof(Slider));
            Label(item, text, fontSize, true, color);
            slider = item.GetComponent<Slider>();
            slider.minValue = minValue;
            slider.maxValue = maxValue;
            slider.value = defaultValue;
            slider.onValueChanged.AddListener(onValueChangedAction);
            return item;
        }
    }
}

namespace UnboundLib.Networking
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class UnboundRPC : Attribute { }

    public static class NetworkingManager
    {
        /// <summary>
        /// Nothing is sent over the network in this stub, unlike UnboundLib, which raises a Photon
        /// event for the target clients. Instead the [UnboundRPC] method runs in this process once
        /// for each targeted player in the room, or once for the local player when there is no
        /// room. PhotonNetwork.LocalPlayer is set to that player for the call and restored
        /// afterwards, and an exception thrown by the method is logged and does not stop the
        /// remaining calls.
        /// </summary>
        public static void RPC(Type targetType, string methodName, RaiseEventOptions options, params object[] data)
        {
            MethodInfo method = targetType.GetMethod(methodName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (method == null || !method.IsDefined(typeof(UnboundRPC))) return;

            Photon.Realtime.Player sender = PhotonNetwork.LocalPlayer;
            IEnumerable<Photon.Realtime.Player> everyone = PhotonNetwork.CurrentRoom?.Players.Values ?? (IEnumerable<Photon.Realtime.Player>)new[] { sender };
            foreach (Photon.Realtime.Player target in everyone.Where(p => options?.TargetActors == null || options.TargetActors.Contains(p.ActorNumber)).ToList())
            {
                PhotonNetwork.LocalPlayer = target;
                try
                {
                    method.Invoke(null, data);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException);
                }
                finally
                {
                    PhotonNetwork.LocalPlayer = sender;
                }
            }
        }
    }
}
