using System;
using UnityEngine;

namespace DriftCity.Game {
    public enum BagKind { Stack, Shop, Part, Licence }

    /// <summary>
    /// Members take implicit values by position; inserting one shifts every later value.
    /// </summary>
    public enum BindAction { Accel, Brake, Booster, Drift, Enter, Esc, Space, Tab, Item1, Item2 }

    public struct DecalLayer {
        public string Texture;
        public int Part;
        public bool FlipX, FlipY;
        public float ScaleX, ScaleY, Rotation, X, Y;
        public Color Color;
        public bool Exact;
    }

    /// <summary>
    /// Values are distinct powers of two, so seasons combine with |; None (0) means no season.
    /// </summary>
    [Flags]
    public enum EventSeason {
        None = 0,
        Christmas = 1,
        Valentine = 2,
        Halloween = 4,
        Harvest = 8,
        Summer = 16,
        Anniversary = 32,
        Indy4 = 64,
    }

    /// <summary>
    /// Implicit values by position; adding a member anywhere but the end renumbers the ones after
    /// it.
    /// </summary>
    public enum GuideKind {
        QuestGet, RequestHouseGo, RequestHouseSelect, QuestIng, ArbeitIng, TimeAttackIng,
        HuvStart, HuvFind, HuvCrash, FuelWarning, MoonPalace, Koinonia, Cras, Oros,
        GpsLoading, FuelEmpty, BeginnerQuest, BossHp, HuvFindBoss,
    }

    public enum PartSlot { Aero, Hood, Wing, Wheels, Booster, Neon, Plate, Duct, Roof, Tint, Decal, Horn, Engine }

    // The chase and race names are aliases, not new values: the quest table's goals count HUVs
    // caught and races, so a won chase must count as HuvCaught and a race finished out of first
    // place as RaceLost, as OnlineRace reports it.
    public enum QuestEvent { HuvCaught, HuvEscaped, RaceWon, RaceLost, CarBought, CarUpgraded, DistanceKm, ChaseWon = HuvCaught, ChaseLost = HuvEscaped, RaceFinished = RaceLost }

    public enum QuestUnlock { None, Chase, Arbeit, City, City2nd, City3rd, City4th, City5th, Branton, Omd, Roo }

    public struct QuestUnlockState {
        public bool Rookie, Arbeit, Chase, City2, City3, City4, City5, RooFinale, OmdFinale;
    }

    public enum RoadSurface { Road, Sand, Water }

    public enum StepKind { Arrive, Stop, Pass, Trail, Stakeout, Chase, TrailFar }
}
