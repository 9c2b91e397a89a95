/*
 * Declares sound playback where Load returns an int that Play, Stop, SetVolume and Completed take.
 */
namespace RennoRex.Singe;

public interface ISoundService
{
    int Load(string path);
    void Play(int sound);
    void Stop(int sound);
    void SetVolume(int sound, double volume);
    event Action<int> Completed;
}
