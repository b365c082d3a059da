/*
 * Returns a player identity string: the Steam user ID, found by reflection when the Steamworks
 * assembly loads, otherwise "LOCAL_" plus a hash of machine and user name.
 */
using System;
using UnityEngine;

public static class SteamIdHelper {

    public static string Get() {
        try {
            // A missing assembly yields null rather than an exception, which leads to the
            // fallback.
            Type steamUserType = Type.GetType("Steamworks.SteamUser, com.rlabrecque.steamworks.net");
            if (steamUserType != null) {
                System.Reflection.MethodInfo getSteamIDMethod = steamUserType.GetMethod("GetSteamID");
                object result = getSteamIDMethod?.Invoke(null, null);
                return result?.ToString() ?? Fallback();
            }
        } catch {  }

        return Fallback();
    }

    private static string Fallback() {
        string fallbackKey = Environment.MachineName + Environment.UserName;
        return "LOCAL_" + Mathf.Abs(fallbackKey.GetHashCode()).ToString();
    }
}
