// Stand-in for the game's IDoodadController: what a player steers while using it (a saddle here).
public interface IDoodadController
{
    void ApplyControlls(UnityEngine.Vector3 moveDir, UnityEngine.Vector3 lookDir, bool run, bool autoRun, bool block);

    // The player lets go of it.
    void OnUseStop(Player player);
}
