/*
 * Plain records saved and sent by JavaScriptSerializer through their public fields. Worm is both
 * the per-worm state and the migration passport, WorldEvent and ChatMessage fill the two capped
 * logs, PublicProject marks a funded map project, and the two migration records are the outbox
 * escrow and the receipt journal.
 */
using System;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace WormWorld
{
    /// <summary>
    /// Every public field is part of the save file and of the passport, since ReadMigrant accepts
    /// exactly these field names.
    /// </summary>
    public sealed class Worm
    {
        public int Id;
        public string Name;
        public string Language;
        public string Gender;
        public bool Rainbow;
        public string PartnerPreference;
        public string FavoriteActivity;
        public bool ApiEntitled;
        /// <summary>
        /// Local id of the lineage root; 0 unless ApiEntitled.
        /// </summary>
        public int ApiLineageRootId;
        public string GlobalId;
        public string OriginWorldId;
        /// <summary>
        /// Incremented on each prepare_migration copy, so a worm after two hops carries 2.
        /// </summary>
        public long MigrationCount;
        public double Stress;
        /// <summary>
        /// Counted toward the society's one-million defense token supply.
        /// </summary>
        public long DefenseTokens;
        public string Role = "worker";
        public string Controller = "autonomous";
        public string AgentName = "AI";
        public string GlobalLineageRoot = "";
        public string ParentGlobalId = "";
        public string SecondParentGlobalId = "";

        public int X, Y, PreviousX, PreviousY;
        /// <summary>
        /// Ticks lived in this world's simulation, not days; real-time age comes from BornUtcTicks.
        /// </summary>
        public long Age;
        public double Energy, Health = 100.0;
        public long Balance;
        public int Food;
        public int House, Garden, HomeX, HomeY, GardenX, GardenY;
        public long Tokens;
        /// <summary>
        /// Tax carry between CreditRevenue calls, always 0..3.
        /// </summary>
        public int TaxRemainder;
        public long TaxesPaid;
        public long LastPensionUtcTicks, LastHealthUtcTicks;
        public int Generation;
        public int ParentId, SecondParentId;
        /// <summary>
        /// Validate and ValidateMigrant require exactly 30.
        /// </summary>
        public double LifespanDays = 30.0;
        public long LastBirthTick = -180;
        /// <summary>
        /// UTC DateTime ticks (100 ns units) used for aging, pensions and death.
        /// </summary>
        public long BornUtcTicks;
        public double Hue;
        public string Action;

        // AI memory
        public double[] Q;
        /// <summary>
        /// Incremented by every Learn call and every peer lesson; peers only sample worms with at
        /// least 20.
        /// </summary>
        public long LearnedActions;
    }

    public sealed class WorldEvent
    {
        public long Tick;
        public string Kind;
        public string Text;
        public int WormId;
    }

    public sealed class ChatMessage
    {
        /// <summary>
        /// Increasing within a world, which is what the broadcast watermark relies on.
        /// </summary>
        public long Id;
        public long Tick;
        public string Speaker;
        public string Language;
        public string Text;
        public string WorldId;
        public bool External;
        /// <summary>
        /// local for messages spoken here; lan or internet for received ones.
        /// </summary>
        public string Transport;
    }

    public sealed class PublicProject
    {
        public int X, Y;
        public string Kind;
    }

    public sealed class WorldMigrationOutbox
    {
        /// <summary>
        /// GUID that keys both the outbox entry and the receipts on either side.
        /// </summary>
        public string TransferId;
        public string SourceWorldId;
        public string TargetWorldId;
        public string Transport; // lan | internet
        public long PreparedUtcTicks;
        /// <summary>
        /// Source tick count when prepared; Validate requires it not to exceed the current count.
        /// </summary>
        public long SourceTicks;
        public Worm Worm;
        /// <summary>
        /// 0..180 ticks of birth cooldown left, which the receiver applies to its own tick count.
        /// </summary>
        public int RemainingBirthCooldown;
    }

    public sealed class WorldMigrationReceipt
    {
        public string TransferId;
        public string SourceWorldId;
        public string TargetWorldId;
        public string GlobalId;
        /// <summary>
        /// in on the receiving world, out on the sending world.
        /// </summary>
        public string Direction;
        /// <summary>
        /// accepted or rejected for incoming receipts, finished or rejected for outgoing ones.
        /// </summary>
        public string Status;
        public string Reason;
        /// <summary>
        /// Local id assigned on arrival, or the traveller's id for outgoing receipts; 0 for an
        /// incoming rejection.
        /// </summary>
        public int LocalWormId;
        public long RecordedUtcTicks;
    }
}
