/*
 * A child object that stands for one piece of a wolf's tack, bags or barding, and answers hover
 * and interaction for it by forwarding to the owning WolfGear. Create is the only place gear and
 * role are set, so a part built any other way shows empty text and refuses use. Bags open the
 * gear's container unless the wolf is ridden, barding pets the wolf, and alt-use on either asks
 * the gear to unequip.
 */
using UnityEngine;
using WolfRiding.Core;

namespace WolfRiding.Gameplay
{
    public class TackPart : MonoBehaviour, Hoverable, Interactable
    {
        public enum Role { Bags, Barding }

        private WolfGear _gear;
        private Role _role;

        public static TackPart Create(WolfGear gear, Role role)
        {
            var go = new GameObject("WolfRiding_" + role);
            // Parented without keeping world position, so the new object starts at the wolf's own
            // origin.
            go.transform.SetParent(gear.transform, false);
            var part = go.AddComponent<TackPart>();
            part._gear = gear;
            part._role = role;
            return part;
        }

        public string GetHoverText()
        {
            if (_gear == null || _gear.Tameable == null) return "";
            var kind = _gear.Kind;

            string text;
            if (_role == Role.Bags)
            {
                var inventory = _gear.Bags != null ? _gear.Bags.GetInventory() : null;
                int items = inventory != null ? inventory.NrOfItems() : 0;
                // The slot count comes from the tack rules for this kind and quality under the
                // current config, not from the container itself.
                int slots = TackRules.For(kind, _gear.Quality, Cfg.Current).BagSlots;
                text = $"{_gear.Tameable.GetHoverName()} – " +
                       $"{Lang.T("wt_bags_hover", items, slots)}" +
                       $"\n[<color=yellow><b>$KEY_Use</b></color>] {Lang.T("wt_open_bags")}";
            }
            else
            {
                // Barding keeps only the first line of the wolf's own hover text, drops its other
                // prompts, and then adds the tack line and a pet prompt.
                string wolfText = _gear.Tameable.GetHoverText() ?? "";
                int nl = wolfText.IndexOf('\n');
                string first = nl < 0 ? wolfText : wolfText.Substring(0, nl);
                text = $"{first}" +
                       $"\n{Lang.T("wt_wears", Lang.Name(kind, _gear.Quality))}" +
                       $"\n[<color=yellow><b>$KEY_Use</b></color>] $hud_pet";
            }

            string keys = ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive()
                ? "$KEY_AltKeys + $KEY_Use"
                : "$KEY_AltPlace + $KEY_Use";
            text += $"\n[<color=yellow><b>{keys}</b></color>] "
                  + Lang.T("wt_takeoff", Lang.L("$" + Lang.Token(kind)));

            return Localization.instance.Localize(text);
        }

        public float GetHoverOffset() => 0f;

        public string GetHoverName()
        {
            return _gear != null && _gear.Tameable != null ? _gear.Tameable.GetHoverName() : "";
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // A held press is ignored, and so is a part with no gear.
            if (hold || _gear == null) return false;

            if (alt)
            {
                _gear.RequestUnequip(user);
                return true;
            }

            if (_role == Role.Barding)
                return _gear.Tameable.Interact(user, false, false);

            if (_gear.IsRidden)
            {
                user.Message(MessageHud.MessageType.Center, Lang.T("wt_msg_ridden"));
                return true;
            }

            return _gear.Bags != null && _gear.Bags.Interact(user, false, false);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => _gear != null && _gear.TryEquip(user, item);
    }
}
