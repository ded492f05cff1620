using MelonLoader;
using UnityEngine;

namespace BrutalistickMP;

/// <summary>
/// A short message for the player in the headset: floating text in front of the head for a few
/// seconds. Every message also goes to the log.
/// </summary>
internal sealed class VrToast {
    private const float ShowFor = 4f;
    private const float Distance = 1.2f;

    private GameObject _holder;
    private TextMesh _text;
    private float _hideAt;

    public void Show(string message) {
        MelonLogger.Msg("Toast: " + message.Replace("\n", " "));
        // Made on first use and kept across scene loads.
        if (!PlayerRig.IsAlive(_holder)) {
            _holder = new GameObject("BMP toast");
            UnityEngine.Object.DontDestroyOnLoad(_holder);
            _text = Visuals.Text(_holder.transform, "Toast", 0.004f);
        }
        // Without a usable font the log line is all there is.
        if (_text == null) return;
        _text.text = message;
        _holder.SetActive(true);
        _hideAt = Time.unscaledTime + ShowFor;
        Update();
    }

    public void Update() {
        if (!PlayerRig.IsAlive(_holder) || !_holder.activeSelf) return;
        if (Time.unscaledTime >= _hideAt) {
            _holder.SetActive(false);
            return;
        }
        // Kept in front of wherever the player looks, facing them.
        var head = PlayerRig.Head;
        if (head == null) return;
        _holder.transform.position = head.position + head.forward * Distance;
        _holder.transform.rotation = head.rotation;
    }
}
