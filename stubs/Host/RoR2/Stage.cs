// Stand-in for a stage of the game (stand-in only API): ground and walls as world boxes, the
// character spawned from its survivor's body prefab as the local player, and plain monster bodies
// for enemies and allies.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public static class Stage
    {
        /// <summary>
        /// Clears the world but the loaded plug-ins and the parked (inactive) prefabs, and lays the
        /// ground, a world box whose top is at y = 0.
        /// </summary>
        public static void Open()
        {
            Engine.Reset(root => !root.activeSelf || root.GetComponent<BepInEx.BaseUnityPlugin>() != null);
            NetworkServer.active = true;
            Wall("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(1000f, 1f, 1000f));
        }

        public static GameObject Wall(string name, Vector3 centre, Vector3 size)
        {
            var wall = new GameObject(name) { layer = LayerIndex.world.intVal };
            wall.transform.position = centre;
            wall.AddComponent<BoxCollider>().size = size;
            return wall;
        }

        /// <summary>The character's body, cloned from its prefab, as the local player with authority.</summary>
        public static CharacterBody SpawnPlayer(SurvivorDef survivor, Vector3 position, Vector3 facing)
        {
            GameObject body = Object.Instantiate(survivor.bodyPrefab, position, Quaternion.LookRotation(facing));
            body.SetActive(false);
            body.GetComponent<CharacterBody>().isPlayerControlled = true;
            body.GetComponent<NetworkIdentity>().hasAuthority = true;
            InputBankTest input = body.GetComponent<InputBankTest>();
            if (input) input.aimDirection = facing;
            body.SetActive(true);
            return body.GetComponent<CharacterBody>();
        }

        /// <summary>A plain monster body: body, health, team, motor, hurt box, network identity and stun hook.</summary>
        public static CharacterBody SpawnMonster(string name, Vector3 position, TeamIndex team, float health)
        {
            var holder = new GameObject(name) { layer = LayerIndex.entityPrecise.intVal };
            holder.SetActive(false);
            holder.transform.position = position;
            holder.AddComponent<NetworkIdentity>();
            var body = holder.AddComponent<CharacterBody>();
            body.baseMaxHealth = health;
            body.levelMaxHealth = 0f;
            holder.AddComponent<HealthComponent>();
            holder.AddComponent<TeamComponent>().teamIndex = team;
            holder.AddComponent<CharacterMotor>();
            holder.AddComponent<SetStateOnHurt>();
            var hurtBox = holder.AddComponent<SphereCollider>();
            hurtBox.center = Vector3.up * body.coreHeight;
            hurtBox.radius = body.radius;
            holder.SetActive(true);
            return body;
        }
    }
}
