/*
 * Exposes fixed identifier strings, a release number, a folder path and a release date as static
 * members with no state.
 */
using System;

namespace MelveVo.Plugin.Shipping.SwissPostShipping
{
    public static class PluginLog
    {
        /// <summary>
        /// Being const, this value is copied into calling assemblies when they compile, so changing
        /// it requires rebuilding them.
        /// </summary>
        public const int ReleaseVersion = 100;

        public static string SystemName => "MelveVo.Shipping.SwissPostShipping";
        public static string SystemName2 => "SwissPostShipping";
        public static string SystemName2All => "Shipping.SwissPostShipping";
        public static string SystemName3 => "SwissPostShipping";
        public static string Folder => @"Ftp\MelveVo.Plugin.Shipping.SwissPostShipping";

        public static DateTime NopCommerceReleaseDate => new(2025, 10, 20);

    }
}
