// Stand-in for the game's content: creates the enemy, item and valuable prefabs the plug-in names; not the real game.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public static class GameContent
{
    private static readonly string[][] EnemyTiers =
    {
        new[] { "Apex Predator", "Bella", "Birthday Boy", "Elsa", "Gnome", "Peeper", "Shadow Child", "Spewer", "Tick" },
        new[] { "Animal", "Banger", "Bowtie", "Chef", "Gambit", "Headgrab", "Heart Hugger", "Hidden", "Mentalist", "Oogly", "Rugrat", "Upscream" },
        new[] { "Cleanup Crew", "Clown", "Headman", "Huntsman", "Loom", "Reaper", "Robe", "Snatcher", "Trudge" }
    };

    public const string ModdedEnemyName = "Big Slime";

    // Item asset name -> item display name, and the behaviour component the item carries.
    private static readonly (string assetName, string itemName, Type behaviour)[] ItemList =
    {
        ("Item Grenade Explosive", "Grenade", typeof(ItemGrenade)),
        ("Item Grenade Shockwave", "Shockwave Grenade", typeof(ItemGrenade)),
        ("Item Grenade Stun", "Stun Grenade", typeof(ItemGrenade)),
        ("Item Grenade Human", "Human Grenade", typeof(ItemGrenade)),
        ("Item Grenade Duct Taped", "Duct Taped Grenade", typeof(ItemGrenade)),
        ("Item Mine Explosive", "Explosive Mine", typeof(ItemMine)),
        ("Item Mine Shockwave", "Shockwave Mine", typeof(ItemMine)),
        ("Item Rubber Duck", "Rubber Duck", typeof(ItemBattery)),
        ("Item Orb Zero Gravity", "Zero Gravity Orb", typeof(ItemOrb)),
        ("Item Health Pack Small", "Small Medkit", null),
        ("Item Health Pack Medium", "Medium Medkit", null),
        ("Item Health Pack Large", "Large Medkit", null),
        ("Item Melee Baseball Bat", "Baseball Bat", typeof(ItemEquippable)),
        ("Item Melee Frying Pan", "Frying Pan", typeof(ItemEquippable)),
        ("Item Melee Inflatable Hammer", "Inflatable Hammer", typeof(ItemEquippable)),
        ("Item Melee Sledge Hammer", "Sledgehammer", typeof(ItemEquippable)),
        ("Item Melee Sword", "Sword", typeof(ItemEquippable)),
        ("Item Gun Handgun", "Gun", typeof(ItemEquippable)),
        ("Item Gun Tranq", "Tranq Gun", typeof(ItemEquippable)),
        ("Item Gun Shotgun", "Shotgun", typeof(ItemEquippable)),
        ("Item Cart Cannon Prodzap", "Prodzap", typeof(ItemEquippable)),
        ("Item Upgrade Map Player Count", "Map Player Count Upgrade", null),
        ("Item Upgrade Player Health", "Health Upgrade", null),
        ("Item Upgrade Player Energy", "Stamina Upgrade", null),
        ("Item Upgrade Player Grab Strength", "Strength Upgrade", null),
        ("Item Upgrade Player Sprint Speed", "Sprint Speed Upgrade", null),
        ("Item Upgrade Player Tumble Wings", "Tumble Wings Upgrade", null),
        ("Item Upgrade Player Extra Jump", "Extra Jump Upgrade", null),
        ("Item Upgrade Player Grab Range", "Range Upgrade", null),
        ("Item Upgrade Player Crouch Rest", "Crouch Rest Upgrade", null),
        ("Item Upgrade Player Tumble Climb", "Tumble Climb Upgrade", null),
        ("Item Upgrade Player Tumble Launch", "Tumble Launch Upgrade", null),
        ("Item Staff Roll", "Roll Staff", typeof(ItemEquippable)),
        ("Item Staff Zero Gravity", "Zero Gravity Staff", typeof(ItemEquippable)),
        ("Item Staff Void", "Void Staff", typeof(ItemEquippable)),
        ("Item Wand Ember", "Ember Wand", typeof(ItemEquippable)),
        ("Item Wand Healing", "Healing Wand", typeof(ItemEquippable)),
        ("Item Wand Frost", "Frost Wand", typeof(ItemEquippable)),
        ("Item Moon Stick", "Moon Stick", typeof(ItemEquippable))
    };

    private static readonly (string name, Type behaviour)[] ValuableList =
    {
        ("Valuable Arctic Fan", typeof(FanTrap)),
        ("Valuable Manor Clown", typeof(ClownTrap)),
        ("Valuable Manor Bottle", typeof(Trap)),
        ("Valuable Manor Animal Crate", typeof(Trap)),
        ("Valuable Manor Frog", typeof(Trap)),
        ("Valuable Wizard Chomp Book", typeof(Trap)),
        ("Valuable Arctic Propane Tank", typeof(Trap)),
        ("Valuable Arctic Flamethrower", typeof(FlamethrowerValuable)),
        ("Valuable Museum Gumball", typeof(GumballValuable)),
        ("Valuable Museum Boombox", typeof(ValuableBoombox)),
        ("Valuable Wizard Dumgolfs Staff", typeof(ValuableWizardStaff)),
        ("Valuable Wizard Spider Potion", typeof(ValuableSpiderPotion)),
        ("Valuable Wizard Love Potion", typeof(ValuableLovePotion)),
        ("Valuable Museum Golden Swirl", null),
        ("Valuable Wizard Star Wand", null),
        ("Surplus Valuable - Small", null),
        ("Surplus Valuable - Medium", null),
        ("Surplus Valuable - Big", null)
    };

    private static bool registered;
    private static ParticlePrefabExplosion explosionPrefab;

    public static void Register()
    {
        if (registered)
        {
            return;
        }
        registered = true;

        GameObject explosionObject = NewPrefab("Effects/Part Prefab Explosion", "Part Prefab Explosion");
        explosionPrefab = explosionObject.AddComponent<ParticlePrefabExplosion>();
        explosionPrefab.HurtCollider = NewChild(explosionObject, "Hurt Collider").AddComponent<HurtCollider>();

        EnemySetup modded = CreateEnemySetup(ModdedEnemyName, 1);
        REPOLib.Modules.Enemies.RegisterEnemy(modded);

        GameObject directorObject = new GameObject("EnemyDirector");
        UnityEngine.Object.DontDestroyOnLoad(directorObject);
        EnemyDirector director = directorObject.AddComponent<EnemyDirector>();
        List<EnemySetup>[] tierLists = { director.enemiesDifficulty1, director.enemiesDifficulty2, director.enemiesDifficulty3 };
        for (int tier = 0; tier < EnemyTiers.Length; tier++)
        {
            foreach (string enemyName in EnemyTiers[tier])
            {
                int count = enemyName == "Gnome" ? 4 : enemyName == "Banger" ? 3 : 1;
                EnemySetup setup = CreateEnemySetup(enemyName, count);
                tierLists[tier].Add(setup);
            }
        }

        foreach ((string assetName, string itemName, Type behaviour) in ItemList)
        {
            CreateItem(assetName, itemName, behaviour);
        }
        foreach ((string name, Type behaviour) in ValuableList)
        {
            CreateValuable(name, behaviour);
        }

        GameObject vortex = NewPrefab("Slow Walker Attack Void Staff Edition", "Slow Walker Attack Void Staff Edition");
        SlowWalkerAttack attack = vortex.AddComponent<SlowWalkerAttack>();
        attack.vacuumSphere = NewChild(vortex, "Vacuum Sphere").transform;
        NewChild(vortex, "Hurt Collider").AddComponent<HurtCollider>().playerDamage = 0;

        GameObject affect = NewPrefab("Effects/Semi Affect - Zero Gravity", "Semi Affect - Zero Gravity");
        affect.AddComponent<SemiAffect>();
        affect.AddComponent<SemiAffectZeroGravity>();
    }

    // Called by the game stand-in when a level world is built and when it is torn down.
    public static void OnLevelStart()
    {
        EnemyDirector.instance?.enemiesSpawned.Clear();
    }

    public static void OnLevelEnd()
    {
        EnemyDirector.instance?.enemiesSpawned.Clear();
    }

    private static GameObject NewPrefab(string path, string name)
    {
        GameObject prefab = new GameObject(name);
        Resources.Register(path, prefab);
        return prefab;
    }

    private static GameObject NewChild(GameObject parent, string name)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    private static EnemySetup CreateEnemySetup(string enemyName, int count)
    {
        EnemySetup setup = ScriptableObject.CreateInstance<EnemySetup>();
        setup.name = "Enemy - " + enemyName;
        if (enemyName == "Gnome" || enemyName == "Banger")
        {
            string directorPath = "Enemies/Enemy " + enemyName + " Director";
            GameObject directorPrefab = NewPrefab(directorPath, "Enemy " + enemyName + " Director");
            if (enemyName == "Gnome")
            {
                directorPrefab.AddComponent<EnemyGnomeDirector>();
            }
            else
            {
                directorPrefab.AddComponent<EnemyBangDirector>();
            }
            setup.spawnObjects.Add(new PrefabRef { PrefabName = directorPrefab.name, ResourcePath = directorPath });
        }

        string path = "Enemies/Enemy - " + enemyName;
        GameObject root = NewPrefab(path, "Enemy - " + enemyName);
        EnemyParent enemyParent = root.AddComponent<EnemyParent>();
        enemyParent.enemyName = enemyName;
        GameObject enable = NewChild(root, "Enable");
        enemyParent.EnableObject = enable;
        Enemy enemy = enable.AddComponent<Enemy>();
        enemyParent.Enemy = enemy;
        enemy.EnemyParent = enemyParent;
        // Its network view on the root, above every part that hurts (so a copy in another world is found from its parts).
        enemy.photonView = root.AddComponent<PhotonView>();
        enemy.HasHealth = true;
        enemy.Health = enable.AddComponent<EnemyHealth>();
        enemy.Health.enemy = enemy;
        enemy.NavMeshAgent = enable.AddComponent<EnemyNavMeshAgent>();
        enemy.Rigidbody = NewChild(enable, "Rigidbody").AddComponent<EnemyRigidbody>();
        enemy.Rigidbody.enemy = enemy;
        enemy.Rigidbody.rb = enemy.Rigidbody.gameObject.AddComponent<Rigidbody>();
        // Its attack, as the game's hurt path takes it: a hurt collider on its body, live while the enemy is.
        HurtCollider attack = NewChild(enable, "Hurt Collider").AddComponent<HurtCollider>();
        attack.playerDamage = 200;
        attack.range = 1.5f;
        attack.enemyDamage = 0;
        attack.physImpact = HurtCollider.BreakImpact.None;
        switch (enemyName)
        {
            case "Gnome":
                enable.AddComponent<EnemyGnome>().enemy = enemy;
                break;
            case "Banger":
                EnemyBang bang = enable.AddComponent<EnemyBang>();
                bang.enemy = enemy;
                bang.photonView = enemy.photonView;
                root.AddComponent<ParticleScriptExplosion>().explosionPrefab = explosionPrefab;
                break;
            case "Peeper":
                enable.AddComponent<EnemyCeilingEye>().enemy = enemy;
                break;
            case "Loom":
                enable.AddComponent<EnemyShadow>().enemy = enemy;
                break;
            case "Hidden":
                enable.AddComponent<EnemyHidden>().enemy = enemy;
                break;
        }
        enable.SetActive(false);
        for (int i = 0; i < count; i++)
        {
            setup.spawnObjects.Add(new PrefabRef { PrefabName = root.name, ResourcePath = path });
        }
        return setup;
    }

    private static GameObject CreatePhysObject(string path, string name)
    {
        GameObject prefab = NewPrefab(path, name);
        prefab.AddComponent<PhotonView>();
        prefab.AddComponent<Rigidbody>();
        prefab.AddComponent<BoxCollider>();
        PhysGrabObject physGrabObject = prefab.AddComponent<PhysGrabObject>();
        physGrabObject.rb = prefab.GetComponent<Rigidbody>();
        physGrabObject.photonView = prefab.GetComponent<PhotonView>();
        physGrabObject.impactDetector = prefab.AddComponent<PhysGrabObjectImpactDetector>();
        physGrabObject.impactDetector.physGrabObject = physGrabObject;
        return prefab;
    }

    private static void CreateItem(string assetName, string itemName, Type behaviour)
    {
        string path = "Items/" + assetName;
        GameObject prefab = CreatePhysObject(path, assetName);
        Item item = ScriptableObject.CreateInstance<Item>();
        item.name = assetName;
        item.itemName = itemName;
        item.prefab = new PrefabRef { PrefabName = assetName, ResourcePath = path };
        prefab.AddComponent<ItemAttributes>().item = item;
        if (behaviour == typeof(ItemGrenade) || behaviour == typeof(ItemMine) || behaviour == typeof(ItemOrb))
        {
            prefab.AddComponent<ItemToggle>();
            prefab.AddComponent<ItemEquippable>();
        }
        if (behaviour != null)
        {
            prefab.AddComponent(behaviour);
        }
        if (behaviour == typeof(ItemGrenade) || behaviour == typeof(ItemMine))
        {
            prefab.AddComponent<ParticleScriptExplosion>().explosionPrefab = explosionPrefab;
        }
        if (behaviour == typeof(ItemOrb))
        {
            prefab.AddComponent<ItemOrbZeroGravity>();
        }
        if (StatsManager.instance != null)
        {
            StatsManager.instance.itemDictionary[item.name] = item;
        }
    }

    private static void CreateValuable(string name, Type behaviour)
    {
        string path = "Valuables/" + name;
        GameObject prefab = CreatePhysObject(path, name);
        PhysGrabObject physGrabObject = prefab.GetComponent<PhysGrabObject>();
        physGrabObject.isValuable = true;
        physGrabObject.impactDetector.isValuable = true;
        ValuableObject valuable = prefab.AddComponent<ValuableObject>();
        valuable.physGrabObject = physGrabObject;
        if (behaviour != null)
        {
            Component component = prefab.AddComponent(behaviour);
            if (component is Trap trap)
            {
                trap.physGrabObject = physGrabObject;
            }
        }
        PrefabRef prefabRef = new PrefabRef { PrefabName = name, ResourcePath = path };
        REPOLib.Modules.Valuables.RegisterValuable(prefabRef);
    }
}
