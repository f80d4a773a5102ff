/*
 * Builds every player-facing string for the mod's hovers and messages, picking English or German
 * through T according to the game's selected language. Numbers go through invariant-culture
 * helpers: Whole rounds to an integer, Protection and Percent round down, and Duration rounds
 * seconds up before splitting them into units. Status lines are coloured with Palette, and strings
 * built from game keys pass through the game's Localization.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace WardCores
{
    // English by default; German follows the game's language setting. Every literal a player can read lives
    // here.
    internal static class Lang
    {
        internal static string Core(string core)
        {
            return T("Core: ", "Kern: ") + core;
        }

        internal static string Charge(float energy, float max)
        {
            // With energy 37.6 and max 100 this reads 38 / 100 - 37%, because Whole rounds the
            // amount while Percent rounds down.
            return T("Charge: ", "Ladung: ") + Palette.Paint(Palette.Energy,
                Whole(energy) + " / " + Whole(max) + " - " + Percent(energy, max) + "%");
        }

        internal static string Ready(float holds)
        {
            // A shield below full protection shows orange instead of green.
            return Status(holds >= 1f ? Palette.Full : Palette.Bleeding,
                T("Ready", "Bereit") + Protection(holds));
        }

        internal static string Charging(double seconds, float holds)
        {
            // Rounded up, so 12.2 seconds left reads 13s and never shows 0s while still charging.
            string time = Whole((float)Math.Ceiling(seconds)) + "s";
            return Status(Palette.Off, T("Charging - " + time + " until ready", "Lädt - bereit in " + time) + Protection(holds));
        }

        internal static string NeedsFuel(string fuel, float holds)
        {
            return Status(Palette.Off, T("Charging - needs " + fuel, "Lädt - braucht " + fuel) + Protection(holds));
        }

        internal static string NotCharging(float holds)
        {
            return Status(Palette.Off, T("Not charging", "Lädt nicht") + Protection(holds));
        }

        internal static string NotConfigured
        {
            get { return Status(Palette.Off, T("Not configured - no shield", "Nicht eingetragen - kein Schild")); }
        }

        internal static string Fuel(string fuel, int items, int capacity, double seconds)
        {
            // The time is left out when no items are loaded, giving for example "Resin: 0 / 10".
            return fuel + ": " + items + " / " + capacity + (items > 0 ? " - " + Duration(seconds) : "");
        }

        // The fuel's hover hint: the key through the game's localization in a yellow chip, the action in the
        // player's language.
        internal static string FeedHint(string fuel)
        {
            // With a gamepad under the non-classic control layout, the game's alternate-keys token
            // is used in place of the alt-place one.
            string key = ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive() ? "$KEY_AltKeys + $KEY_Use" : "$KEY_AltPlace + $KEY_Use";
            return Localization.instance.Localize("[<color=yellow><b>" + key + "</b></color>] ")
                + T("Add " + fuel, fuel + " hinzufügen");
        }

        internal static string Adding(string fuelToken)
        {
            return Localization.instance.Localize("$msg_fireadding", new string[] { fuelToken });
        }

        internal static string CantAddMore(string fuelToken)
        {
            return Localization.instance.Localize("$msg_cantaddmore", new string[] { fuelToken });
        }

        internal static string OutOf(string fuelToken)
        {
            // Returned with its $ tokens not yet localized.
            return "$msg_outof " + fuelToken;
        }

        internal static string WardFuel(double seconds, float percentPerSecond)
        {
            // The rate has at most two decimals and always a dot as separator: 0.5 gives +0.5 and
            // 2 gives +2.
            return T(WardName() + " Fuel", WardName() + "-Brennstoff") + ": <color=orange>" + Duration(seconds) + "</color> "
                + T("at", "mit") + " +" + percentPerSecond.ToString("0.##", CultureInfo.InvariantCulture) + " %/s";
        }

        internal static string WardPower(float max)
        {
            return T(WardName() + " Power", WardName() + "-Energie") + ": <color=orange>" + Whole(max) + "</color>";
        }

        // The ward's own name from the guard stone prefab, in the player's language.
        private static string WardName()
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("guard_stone") : null;
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            // Falls back to the plain English "Ward" when the prefab, its Piece or the
            // localization is missing.
            return piece != null && Localization.instance != null ? Localization.instance.Localize(piece.m_name) : "Ward";
        }

        internal static string InstallHint
        {
            get { return Localization.instance.Localize("[<color=yellow><b>$KEY_HotbarUse</b></color>] $piece_useitem"); }
        }

        internal static string NoAccess
        {
            get { return T("No access to this ward", "Kein Zugriff"); }
        }

        internal static string Chilled
        {
            get { return T("Chilled", "Unterkühlt"); }
        }

        internal static string AlreadyInstalled(string core)
        {
            return core + T(" is already installed", " ist bereits eingesetzt");
        }

        internal static string Installed(string core)
        {
            return core + T(" installed — charging", " eingesetzt — lädt auf");
        }

        private static string T(string en, string de)
        {
            // The language name must match exactly; before localization exists, English is used.
            return Localization.instance != null && Localization.instance.GetSelectedLanguage() == "German" ? de : en;
        }

        private static string Status(string color, string text)
        {
            return "Status: " + Palette.Paint(color, text);
        }

        private static string Protection(float holds)
        {
            // Rounded down, so 0.999 shows 99% and only a full shield reaches 100%.
            return " - " + T("Protection ", "Schutz ") + Whole((float)Math.Floor(holds * 100.0)) + "%";
        }

        private static string Whole(float value)
        {
            // Rounds to the nearest whole number, with no separators.
            return value.ToString("0", CultureInfo.InvariantCulture);
        }

        private static string Duration(double seconds)
        {
            // Rounded up and clamped at zero: 59.2 s gives "1m 0s", and 3725 s gives "1h 2m" with
            // the seconds dropped.
            long s = (long)Math.Ceiling(Math.Max(0.0, seconds));
            if (s < 60)
            {
                return s + "s";
            }
            if (s < 3600)
            {
                return (s / 60) + "m " + (s % 60) + "s";
            }
            return (s / 3600) + "h " + ((s % 3600) / 60) + "m";
        }

        private static string Percent(float energy, float max)
        {
            // A zero max yields "0" instead of dividing by zero.
            return max > 0f ? Whole((float)Math.Floor(energy * 100.0 / max)) : "0";
        }
    }
}
