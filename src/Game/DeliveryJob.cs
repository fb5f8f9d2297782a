/*
 * Holds one delivery job's settings, with three-tier reward and time arrays, and turns a finish
 * time into a medal tier by checking the time limits in order.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DriftCity.Game
{
    /// <summary>一件のお届け仕事。通常 / EX / イベントの3系統。行き先が連続すると分割配達（マルチポイント）になる。</summary>
    public sealed class DeliveryJob
    {
        public enum JobKind { Regular, Ex, Event }

        public string Id;
        public string Key;
        public JobKind Kind;
        public EventSeason Season;
        public int MaxLevel;           // EX / イベントの解放条件（0 = なし）
        public string Item;            // 合言葉（カボチャ・NT 缶…）
        public string StartPost;       // これが入っているポストの城で受けられる
        public string Title;
        public string Desc;
        public string Ment;            // 光子のひとこと
        public List<string> Points = new List<string>();
        public readonly int[] Exp = new int[3];
        public readonly int[] Mito = new int[3];
        /// <summary>
        /// MedalFor reads index 0 first, so a time within Time[0] earns medal 1 even if it also
        /// fits later limits.
        /// </summary>
        public readonly float[] Time = new float[3];   // 勲章の基準タイム（秒）
        public int ExpNone, MitoNone;
        public int Index;              // EX / イベントは年間の連番

        public string City => MissionPosts.CityOf(StartPost);
        /// <summary>
        /// Both Ex and Event jobs count as events.
        /// </summary>
        public bool IsEvent => Kind != JobKind.Regular;

        /// <summary>所要時間から勲章の段階を決める。どの基準タイムにも入らなければ 0。</summary>
        public int MedalFor(float seconds)
        {
            // With Time {60, 90, 120}, 75 seconds gives 2 and 130 seconds gives 0.
            if (seconds <= Time[0]) return 1;
            if (seconds <= Time[1]) return 2;
            if (seconds <= Time[2]) return 3;
            return 0;
        }
    }
}
