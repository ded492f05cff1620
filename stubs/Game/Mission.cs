// Stand-in for the game: missions, menus, the wave's kill counter and the mission-complete screen.
// Plain behaviour only: a menu loads scenes, the board starts a mission's scene, the counter counts.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Il2Cpp
{
    public sealed class MissionData : ScriptableObject
    {
        public string sceneName;
        public int waveLength;
        public int breachEnemyCount;
        public int enemyType;
        public EnemyWaveSpawner.WaveType waveType;
        public int waveReward;
        public int waveDifficulty;
        public Il2CppStringArray itemsToUnlock;
        public string optionalObjective;
        public int optionalObjectiveCount;
        public int optionalObjectiveReward;
    }

    /// <summary>The mission board in the hub.</summary>
    public sealed class MissionAcceptUI : MonoBehaviour
    {
        /// <summary>The mission being played; the level's spawner takes its settings from it.</summary>
        public static MissionData acceptedMission;

        public Il2CppSystem.Collections.Generic.List<MissionData> missions = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AcceptMission(MissionData missionData)
        {
            acceptedMission = missionData;
            SceneManager.LoadScene(missionData.sceneName);
        }
    }

    public sealed class MenuUIManager : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SelectScene(string sceneToLoad) => SceneManager.LoadScene(sceneToLoad);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RestartScene() => SceneManager.LoadScene(SceneManager.GetActiveScene().name);
    }

    /// <summary>The screen after a wave is won: go on to another wave, or back to the hub.</summary>
    public sealed class MissionComplete : MonoBehaviour
    {
        public bool isMissionComplete;
        public TextMesh display;

        public void Show()
        {
            isMissionComplete = true;
            if (display != null) display.text = "Wave complete: continue, or back to the hub";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ContinueMission()
        {
            isMissionComplete = false;
            if (display != null) display.text = "";
            foreach (var spawner in FindObjectsOfType<EnemyWaveSpawner>()) spawner.NextWave();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReturnToMainHub() => SceneManager.LoadScene("MainHub");
    }

    /// <summary>The level's kill tally, shown on a sign in the level.</summary>
    public sealed class KillCounterScript : MonoBehaviour
    {
        public static KillCounterScript instanceOfThis;

        public int killsCounted, ballisticKillsCounted, headshotKillsCounted, meleeKillsCounted,
            decapitationKillsCounted, dismemberKillsCounted;
        public TextMesh display;

        private void Start() => instanceOfThis = this;

        private void Update()
        {
            if (display != null)
                display.text = $"Kills {killsCounted} (headshots {headshotKillsCounted}, melee {meleeKillsCounted})";
        }

        public void CountKill(Il2CppActiveRagdoll.StickHealth.DamageType cause, string region)
        {
            killsCounted++;
            if (cause == Il2CppActiveRagdoll.StickHealth.DamageType.Bullet) ballisticKillsCounted++;
            else meleeKillsCounted++;
            if (region == "head") headshotKillsCounted++;
        }
    }
}
