using UnityEngine;

namespace DriftCity.Game
{
    /// <summary>
    /// 코드만으로 만들어지거나 다른 장면에서 옮겨온 오브젝트(지도, 차량)에 옵션을 계속 맞추는 파수꾼.
    /// 부팅 때 데이터가 없어 옵션을 못 읽었으면 여기서 읽어 적용한다.
    /// </summary>
    public sealed class OptionsHost : MonoBehaviour
    {
        static OptionsHost instance;
        public static void Ensure()
        {
            // Unity's object check also treats a destroyed host as missing. Nothing is created
            // outside play mode.
            if (instance || !Application.isPlaying) return;
            var go = new GameObject("Drift City Options");
            // The host survives scene loads, so one instance watches every scene.
            DontDestroyOnLoad(go);
            instance = go.AddComponent<OptionsHost>();
        }

        Minimap lastMinimap;
        DriftCar lastCar;
        bool applied;   // 데이터가 준비된 뒤 옵션 로드 여부를 한 번만 확인한다
        float next;

        void Update()
        {
            // Polling runs twice a second on unscaled time, so it keeps working while
            // Time.timeScale is 0.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 0.5f;

            if (!applied && DriftCityData.Files != null)
            {
                applied = true;
                // 부팅에서 이미 파일을 읽었으면 건드리지 않는다 — 못 읽었을 때의 보조 수단.
                if (GameOptions.LoadedFrom == null || GameOptions.LoadedFrom == "defaults")
                    GameOptions.LoadAndApply();
            }

            var m = FindAnyObjectByType<Minimap>();
            // Options are applied once per new minimap or car, not on every poll.
            if (m && m != lastMinimap)
            {
                lastMinimap = m;
                m.SetRotate(GameOptions.RotateMinimap);
                m.ShowOtherUsers = GameOptions.ShowAnotherUserInMinimap;
            }

            var flow = GameFlow.Instance;
            var car = flow ? flow.PlayerCar : null;
            if (car && car != lastCar)
            {
                lastCar = car;
                GameOptions.CarShadows(car.gameObject, GameOptions.VehicleShadow >= 2);
                var cam = Camera.main;
                if (cam) cam.allowHDR = GameOptions.Hdr != 0;
            }
        }
    }
}
