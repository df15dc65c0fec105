/*
 * Calls PlayerReports.Tick once per frame while this component is enabled on an active GameObject.
 */
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace PeldaRex
{
    internal sealed class ReportRunner : MonoBehaviour
    {
        private void Update()
        {
            PlayerReports.Tick();
        }
    }
}
