// Stand-in for the NightmareFoxy mod (not the mod itself): the base of its config, holding the
// local config (Default), the live one (Instance: the host's once synced) and whether it is synced.
namespace NightmareFoxyLC.Configurations
{
    public class SyncedInstance<T>
    {
        public static T Default { get; set; }
        public static T Instance { get; set; }
        public static bool Synced { get; set; }
    }
}
