// Stand-in for the game's Landmine (Assembly-CSharp): the explosion every explosive uses.
using Unity.Netcode;
using UnityEngine;

public partial class Landmine : NetworkBehaviour
{
    // The effect is placed in the moon's map container, read without checking that a moon is
    // loaded.
    public static void SpawnExplosion(Vector3 explosionPosition, bool spawnExplosionEffect = false, float killRange = 1f, float damageRange = 1f, int nonLethalDamage = 50, float physicsForce = 0f, GameObject overridePrefab = null, bool goThroughCar = false)
    {
        if (!spawnExplosionEffect)
            return;
        GameObject prefab = overridePrefab != null ? overridePrefab : StartOfRound.Instance.explosionPrefab;
        Quaternion rotation = overridePrefab != null ? Quaternion.identity : Quaternion.Euler(-90f, 0f, 0f);
        GameObject effect = Object.Instantiate(prefab, explosionPosition, rotation, RoundManager.Instance.mapPropsContainer.transform);
        effect.SetActive(true);
    }
}
