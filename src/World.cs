/*
 * Simulates one world: a 25×25 food grid, worms that learn action values, a bank, a taxed pension
 * fund and ministry, a constant-product token exchange, chat and event logs, and a migration
 * escrow with receipts. Tick runs deaths and inheritance, aging and pensions, ministry funding and
 * food growth, then choose-perform-learn for each autonomous worm, then periodic chat, price
 * sampling, public projects and Society.Tick. Command is the external entry point and ends in
 * ValidateMoney, which demands that the one-billion currency and both one-million token supplies
 * are exactly conserved. Nothing here locks, so callers must serialize access.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace WormWorld
{
    public sealed class World
    {
        /// <summary>
        /// Live worms; Validate requires distinct Ids, distinct GlobalIds and distinct cells among
        /// them.
        /// </summary>
        public List<Worm> Worms = new List<Worm>();
        /// <summary>
        /// Indexed [y][x] over GridSize rows; each cell holds 0..16 food units.
        /// </summary>
        public int[][] Foods;
        public List<WorldEvent> Events = new List<WorldEvent>();
        public List<ChatMessage> Messages = new List<ChatMessage>();
        /// <summary>
        /// Starts as a random GUID and is replaced by BindWorldIdentity.
        /// </summary>
        public string WorldId = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Next chat id; ids only grow, so Advance-style watermarks can compare them, until Reset
        /// restarts at 1.
        /// </summary>
        public long NextMessageId = 1;
        public long PeerObservations;
        public string LastPeerWorldId = "";
        /// <summary>
        /// Currency held by nobody else. It pays gather fees and migrant arrivals, and it receives
        /// building, treatment and project payments plus estates that have no heir.
        /// </summary>
        public long Bank;
        /// <summary>
        /// Filled only by the 25% revenue tax; it pays pensions, the ministry budget and treasury
        /// projects.
        /// </summary>
        public long PensionFund;
        public long MinistryBalance;
        public long MinistryPaid;
        /// <summary>
        /// Accrued but unpaid ministry budget; Validate requires it to be a whole multiple of
        /// MinistryDailyBudget.
        /// </summary>
        public long MinistryDue;
        public long MinistrySpending;
        /// <summary>
        /// Accrual cursor in DateTime ticks; it advances in whole days only, so a fractional day
        /// carries over to the next call.
        /// </summary>
        public long MinistryLastPaymentUtcTicks;
        public long TaxCollected;
        public long PensionsPaid;
        public long MedicalTreatments;
        public int DevelopmentLevel;
        public int DecorationLevel;
        public long PublicSpending;
        public long TokenSupportSpent;
        public List<PublicProject> PublicProjects = new List<PublicProject>();
        public Society Society = new Society();
        /// <summary>
        /// Currency side of the token pool; ExchangeCash × TokenReserve is the constant that the
        /// buy and sell quotes keep.
        /// </summary>
        public long ExchangeCash = 1000000;
        public long TokenReserve = TokenSupply;
        /// <summary>
        /// Up to 80 recent token prices; Validate requires at least one entry.
        /// </summary>
        public List<double> PriceHistory = new List<double>();
        public long Ticks;
        public bool Running = true;
        /// <summary>
        /// Minimum milliseconds between ticks, kept within 50..5000.
        /// </summary>
        public int Speed = 350;
        public int Version = 1;
        /// <summary>
        /// Cap on live worms plus outbound migrants still held in escrow; Validate also limits it
        /// to 200.
        /// </summary>
        public int MaxWorms = 200;
        /// <summary>
        /// Next local worm id; births and arrivals both take from it, so ids are not reused until
        /// Reset.
        /// </summary>
        public int NextId = 1;
        public long Births, Litters, Deaths, Trades;
        public long MigrationsSent, MigrationsReceived;
        /// <summary>
        /// Worms already removed from Worms but still owned here; their money and tokens count
        /// toward the supplies until a receipt finishes or rejects the transfer.
        /// </summary>
        public List<WorldMigrationOutbox> MigrationOutbox = new List<WorldMigrationOutbox>();
        /// <summary>
        /// Record of every handled transferId per direction, used to answer repeated requests with
        /// the same result; Reset keeps it.
        /// </summary>
        public List<WorldMigrationReceipt> MigrationReceipts = new List<WorldMigrationReceipt>();
        public const int GridSize = 25;
        public const long CurrencySupply = 1000000000;
        public const long TokenSupply = 1000000;
        public const long MinistryDailyBudget = 57000;
        /// <summary>
        /// Shared cap on outbox entries plus receipts.
        /// </summary>
        public const int MaxMigrationRecords = 4096;
        /// <summary>
        /// Order is fixed: the index is the action number used by Q, ChooseAction and Perform (0
        /// gather up to 8 sell_token).
        /// </summary>
        private static readonly string[] ActionNames = { "gather", "rest", "move", "trade", "reproduce", "build_house", "build_garden", "buy_token", "sell_token" };
        /// <summary>
        /// Paired by index into the four neighbour offsets (1,0), (−1,0), (0,1) and (0,−1).
        /// </summary>
        private static readonly int[] DeltaX = { 1, -1, 0, 0 };
        private static readonly int[] DeltaY = { 0, 0, 1, -1 };
        /// <summary>
        /// Also indexes the rows of TemplateSpeak's message table, so the two orders must match.
        /// </summary>
        private static readonly string[] Languages = { "ru", "en", "es", "sah", "zh" };
        /// <summary>
        /// Four groups of four names; NewWorm picks the group by (Id−1)%4 and the entry by
        /// ((Id−1)/4)%4.
        /// </summary>
        private static readonly string[][] Names = new[]
        {
            new[] {"Күн","Сардаана","Айаал","Ньургун"},
            new[] {"Миша","Соня","Роза","Тим"},
            new[] {"Oliver","Lily","Theo","Ruby"},
            new[] {"Luna","Diego","Lucía","Mateo"}
        };

        /// <summary>
        /// Instance generator; the self-tests replace it with a seeded one to get repeatable runs.
        /// </summary>
        private Random random = new Random();

        public World() { Reset(); }

        /// <summary>
        /// Rebuilds a fresh world in place. It keeps WorldId, Speed, MaxWorms, Version, the
        /// receipts and the lifetime migration counters, and it throws while any outbound transfer
        /// is still pending.
        /// </summary>
        public void Reset()
        {
            if (MigrationOutbox != null && MigrationOutbox.Count > 0)
                throw new InvalidOperationException("Сначала завершите сохранённые переселения.");
            MigrationOutbox = new List<WorldMigrationOutbox>();
            if (MigrationReceipts == null) MigrationReceipts = new List<WorldMigrationReceipt>();
            Worms = new List<Worm>();
            Events = new List<WorldEvent>();
            Messages = new List<ChatMessage>();
            NextMessageId = 1;
            PeerObservations = 0;
            LastPeerWorldId = "";
            Foods = new int[GridSize][];
            for (int y = 0; y < GridSize; y++)
            {
                Foods[y] = new int[GridSize];
                // Random.Next's upper bound is exclusive, so each cell starts with 4..12 food.
                for (int x = 0; x < GridSize; x++) Foods[y][x] = random.Next(4, 13);
            }
            Ticks = 0; Births = 0; Litters = 0; Deaths = 0;
            PensionFund = TaxCollected = PensionsPaid = MedicalTreatments = 0;
            MinistryBalance = MinistryPaid = MinistryDue = MinistrySpending = 0;
            MinistryLastPaymentUtcTicks = DateTime.UtcNow.Ticks;
            DevelopmentLevel = DecorationLevel = 0;
            PublicSpending = TokenSupportSpent = 0;
            PublicProjects = new List<PublicProject>();
            Society = new Society();
            Trades = 0; NextId = 1;
            // Equal cash and reserve give a starting price of exactly 1.0, matching the single
            // PriceHistory entry.
            ExchangeCash = TokenSupply;
            TokenReserve = TokenSupply;
            PriceHistory = new List<double> { 1d };
            // The bank takes everything not held by the exchange, the new Society's KomuskelCash,
            // and the 1000 handed to the four starting worms (400 + 400 + 100 + 100), so the total
            // equals CurrencySupply.
            Bank = CurrencySupply - ExchangeCash - Society.KomuskelCash - 1000;
            Running = true;
            // Ids 1..4 are fixed after Reset: 1 the female founder, 2 the male psychologist, 3
            // Aital, 4 Kesha. The self-tests rely on these ids.
            Worm first = NewWorm(12, 12, null);
            first.Balance = 400; first.Energy = 85; first.Food = 3;
            first.Age = 20; first.Gender = "female"; first.PartnerPreference = "male"; first.Rainbow = false; first.Hue = 0.97;
            Worms.Add(first);
            Worm second = NewWorm(13, 12, null);
            second.Balance = 400; second.Energy = 85; second.Food = 3;
            second.Age = 20; second.Gender = "male"; second.PartnerPreference = "female"; second.Rainbow = false; second.Hue = 0.58;
            second.Role = "psychologist";
            Worms.Add(second);
            Worm aital = NewWorm(11, 12, null);
            // Setting ApiLineageRootId to its own Id makes Aital the root that entitled
            // descendants inherit.
            aital.Name = "Aital"; aital.Controller = "agent"; aital.Role = "worker"; aital.Gender = "male"; aital.Rainbow = true;
            aital.PartnerPreference = "any"; aital.Language = "en"; aital.Hue = 0.58; aital.Age = 20; aital.Energy = 85;
            aital.Food = 3; aital.Balance = 100; aital.ApiEntitled = true; aital.ApiLineageRootId = aital.Id;
            Worms.Add(aital);
            Worm kesha = NewWorm(12, 13, null);
            kesha.Name = "Kesha"; kesha.Controller = "human"; kesha.Role = "worker"; kesha.AgentName = ""; kesha.Gender = "male";
            kesha.Rainbow = false; kesha.PartnerPreference = "any"; kesha.Language = "ru"; kesha.Hue = 0.58;
            kesha.Age = 20; kesha.Energy = 85; kesha.Food = 3; kesha.Balance = 100; Worms.Add(kesha);
            Log("start", "Мир проснулся: взрослая пара, Aital для ИИ и Kesha для человека. В мире один миллиард харчы.", first.Id);
            // TemplateSpeak skips non-autonomous worms, so only the first two actually post a
            // greeting.
            TemplateSpeak(first, 0);
            TemplateSpeak(second, 0);
            TemplateSpeak(aital, 0);
            TemplateSpeak(kesha, 0);
            // Fills the global identity fields for the four new worms, including Aital's global
            // lineage root.
            EnsureGlobalMetadata();
        }

        /// <summary>
        /// Builds a worm but does not add it; the caller places it. It takes a new id, a random
        /// gender (45% female, 45% male, 10% nonbinary, which is always rainbow), a partner
        /// preference (15% none, 30% any, 27.5% female, 27.5% male) and a 10% chance of the
        /// psychologist role.
        /// </summary>
        private Worm NewWorm(int x, int y, Worm parent)
        {
            var worm = new Worm();
            worm.Id = NextId++;
            worm.GlobalId = Guid.NewGuid().ToString("N"); worm.OriginWorldId = WorldId;
            worm.ParentGlobalId = parent == null ? "" : parent.GlobalId;
            // For example, Id 7 takes group 6%4 = 2, entry (6/4)%4 = 1, plus " 7"; the next line
            // gives it language 6%5 = 1, "en".
            worm.Name = Names[(worm.Id - 1) % 4][((worm.Id - 1) / 4) % 4] + " " + worm.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            worm.Language = Languages[(worm.Id - 1) % Languages.Length];
            double g = random.NextDouble();
            worm.Gender = g < 0.45 ? "female" : g < 0.90 ? "male" : "nonbinary";
            worm.Rainbow = random.NextDouble() < 0.20 || worm.Gender == "nonbinary";
            double pr = random.NextDouble();
            worm.PartnerPreference = pr < 0.15 ? "none" : pr < 0.45 ? "any" : pr < 0.725 ? "female" : "male";
            worm.FavoriteActivity = ActionNames[random.Next(ActionNames.Length)];
            worm.Role = random.NextDouble() < 0.10 ? "psychologist" : "worker";
            worm.BornUtcTicks = DateTime.UtcNow.Ticks;
            worm.LastHealthUtcTicks = worm.BornUtcTicks;
            // Parentless worms start at −180, so the 180-tick birth cooldown is already over;
            // newborns start their cooldown at the current tick.
            worm.LastBirthTick = parent == null ? -180 : Ticks;
            worm.X = worm.PreviousX = x; worm.Y = worm.PreviousY = y;
            worm.HomeX = worm.GardenX = x; worm.HomeY = worm.GardenY = y;
            worm.Energy = 45; worm.Generation = parent == null ? 0 : parent.Generation + 1;
            // API entitlement, lineage roots and the agent label come from the first parent only;
            // Reproduce adds the mate's entitlement afterwards.
            worm.ParentId = parent == null ? 0 : parent.Id; worm.ApiEntitled = parent != null && parent.ApiEntitled;
            worm.ApiLineageRootId = worm.ApiEntitled ? parent.ApiLineageRootId : 0;
            worm.GlobalLineageRoot = worm.ApiEntitled ? parent.GlobalLineageRoot : "";
            worm.AgentName = worm.ApiEntitled ? parent.AgentName : "AI";
            // Around 0.58 for male, otherwise 0.97, with ±0.02 noise wrapped into [0,1).
            worm.Hue = Wrap((worm.Gender == "male" ? 0.58 : 0.97) + (random.NextDouble() - 0.5) * 0.04);
            worm.Action = "born";
            // Defaults are indexed like ActionNames. A child takes 85% of its parent's values plus
            // up to ±0.02 noise, and then the favourite action gets +0.10.
            worm.Q = new[] { 0.45, 0.10, 0.30, 0.20, 0.25, 0.18, 0.25, 0.12, 0.12 };
            if (parent != null)
                for (int i = 0; i < worm.Q.Length; i++) worm.Q[i] = parent.Q[i] * 0.85 + (random.NextDouble() - .5) * .04;
            worm.Q[Array.IndexOf(ActionNames, worm.FavoriteActivity)] += .10;
            return worm;
        }

        /// <summary>
        /// Fractional part: 1.02 becomes 0.02 and −0.01 becomes 0.99.
        /// </summary>
        private static double Wrap(double value) { return value - Math.Floor(value); }

        /// <summary>
        /// Does nothing while paused. The worm loop uses a count fixed before it starts, so babies
        /// appended during this tick first act on the next tick, and deaths happen only at the
        /// start through RemoveExpired.
        /// </summary>
        public void Tick()
        {
            if (!Running) return;
            Ticks++;
            RemoveExpired();
            ProcessAging();
            ProcessMinistry();
            // 32 + 2 × DevelopmentLevel random increments, each skipped on a cell already at 16;
            // level 5 gives 42 tries.
            int newFood = 32 + DevelopmentLevel * 2;
            for (int i = 0; i < newFood; i++)
            {
                int x = random.Next(GridSize), y = random.Next(GridSize);
                if (Foods[y][x] < 16) Foods[y][x]++;
            }
            int count = Worms.Count;
            for (int i = 0; i < count; i++)
            {
                Worm worm = Worms[i];
                worm.PreviousX = worm.X; worm.PreviousY = worm.Y;
                worm.Age++;
                worm.Stress = Math.Max(0, worm.Stress - 0.1);
                // Every 15 ticks a garden adds 2 food per level, capped at 1000.
                if (worm.Garden > 0 && Ticks % 15 == 0) worm.Food = Math.Min(1000, worm.Food + worm.Garden * 2);
                // Agent- and human-controlled worms still age, lose stress and harvest gardens,
                // but never act on their own.
                if (worm.Controller != "autonomous") continue;
                worm.Energy = Math.Max(5, worm.Energy - 0.35);
                int action = ChooseAction(worm);
                double reward = Perform(worm, action, false);
                Learn(worm, action, reward);
                // Besides the chosen action, there is an extra reproduction attempt with
                // probability 0.15 × Energy/100 (0.12 at energy 80). It is skipped when the action
                // was already reproduce, and its outcome also trains Q[4].
                if (action != 4 && worm.Energy >= 55 && UsedPopulationSlots() < MaxWorms && random.NextDouble() < 0.15 * worm.Energy / 100.0)
                {
                    bool born = Reproduce(worm, false, null, null);
                    Learn(worm, 4, born ? 0.8 : -0.03);
                    if (born) worm.Action = "reproduce";
                }
            }
            // Every nine ticks a random worm may speak topic 1..3; non-autonomous picks stay
            // silent.
            if (Ticks % 9 == 0 && Worms.Count > 0) TemplateSpeak(Worms[random.Next(Worms.Count)], 1 + random.Next(3));
            if (Ticks % 12 == 0) RememberPrice();
            // Every 200 ticks the pension fund may fund one project: token_support with chance
            // 1/3, territory 1/3 and decoration 1/3, costing 200, 200 and 100. The guard mirrors
            // SpendProject's checks, so the call never throws here.
            if (Ticks % 200 == 0 && PensionFund >= 500)
            {
                string kind = random.Next(3) == 0 ? "token_support" : random.Next(2) == 0 ? "territory" : "decoration";
                int amount = kind == "decoration" ? 100 : 200;
                if (PensionFund - amount >= PensionReserve() && (kind == "token_support" || PublicProjects.Count < 64) &&
                    (kind != "territory" || DevelopmentLevel < 32) && (kind != "decoration" || DecorationLevel < 64))
                    SpendTreasury(kind, amount);
            }
            // Same draw for the ministry, which has no pension reserve to keep but needs at least
            // 200 in its balance.
            if (Ticks % 200 == 0 && MinistryBalance >= 200)
            {
                string kind = random.Next(3) == 0 ? "token_support" : random.Next(2) == 0 ? "territory" : "decoration";
                int amount = kind == "decoration" ? 100 : 200;
                if ((kind == "token_support" || PublicProjects.Count < 64) &&
                    (kind != "territory" || DevelopmentLevel < 32) && (kind != "decoration" || DecorationLevel < 64))
                    SpendProject(kind, amount, true);
            }
            // Society runs last, and ValidateMoney then throws out of Tick on any conservation
            // break.
            Society.Tick(this);
            ValidateMoney();
        }

        /// <summary>
        /// With probability 0.24 it returns a uniformly random action. Otherwise it takes the
        /// highest Q plus up to 0.09 noise, with adjustments: gather −1.3 on an empty cell, rest
        /// +1.2 below 40 energy and −0.15 otherwise, move +0.9 on an empty cell, trade −1 when
        /// alone, and −2 for any action whose preconditions fail. A gather Q of 0.45 on an empty
        /// cell therefore scores at most −0.76.
        /// </summary>
        private int ChooseAction(Worm worm)
        {
            if (random.NextDouble() < 0.24) return random.Next(ActionNames.Length);
            int best = 0; double bestValue = double.NegativeInfinity;
            for (int i = 0; i < ActionNames.Length; i++)
            {
                double value = worm.Q[i] + random.NextDouble() * 0.09;
                if (i == 0 && Foods[worm.Y][worm.X] == 0) value -= 1.3;
                if (i == 1) value += worm.Energy < 40 ? 1.2 : -0.15;
                if (i == 2 && Foods[worm.Y][worm.X] == 0) value += 0.9;
                if (i == 3 && Worms.Count < 2) value -= 1;
                if (i == 4 && (worm.Energy < 55 || UsedPopulationSlots() >= MaxWorms || worm.PartnerPreference == "none" || worm.Age < 20 || Ticks - worm.LastBirthTick < 180)) value -= 2;
                if (i == 5 && (worm.House >= 3 || worm.Food < 3 || worm.Balance < HouseCost(worm))) value -= 2;
                if (i == 6 && (worm.Garden >= 3 || worm.Food < 2 || worm.Balance < GardenCost(worm))) value -= 2;
                if (i == 7 && (worm.Balance < 20 || TokenReserve <= 10)) value -= 2;
                if (i == 8 && worm.Tokens < 1) value -= 2;
                if (value > bestValue) { bestValue = value; best = i; }
            }
            return best;
        }

        /// <summary>
        /// Moves Q toward the reward at rate 0.12, clamped to [−5, 5]. For example, Q 0.45 with
        /// reward 0.62 becomes 0.45 + 0.12 × 0.17 = 0.4704.
        /// </summary>
        private void Learn(Worm worm, int action, double reward)
        {
            worm.Q[action] = Math.Max(-5, Math.Min(5, worm.Q[action] + 0.12 * (reward - worm.Q[action])));
            worm.LearnedActions++;
        }

        /// <summary>
        /// Performs one action and returns its reward. forced comes from the action command: it
        /// makes the reproduction attempt certain and lowers the energy bars. Action 4 is the only
        /// index that reaches the code after the last if.
        /// </summary>
        private double Perform(Worm worm, int action, bool forced)
        {
            worm.Action = ActionNames[action];
            if (action == 0)
            {
                if (Foods[worm.Y][worm.X] <= 0 || worm.Food >= 1000) return -0.12;
                Foods[worm.Y][worm.X]--; worm.Food++;
                worm.Energy = Math.Min(100, worm.Energy + 1.5);
                // Up to 25 currency units move from the bank to the worm as taxed revenue. When
                // the bank is empty, gathering still yields food but only reward 0.30.
                long fee = Math.Min(Bank, 25);
                Bank -= fee;
                CreditRevenue(worm, fee);
                return fee > 0 ? 0.62 : 0.30;
            }
            if (action == 1)
            {
                double before = worm.Energy;
                // Below 85 energy a worm eats one food for +9 + 2×House energy; otherwise it gains
                // only 2.2 + House. A gain of 9 gives reward 0.05 + 9/13 ≈ 0.74.
                if (worm.Food > 0 && worm.Energy < 85) { worm.Food--; worm.Energy = Math.Min(100, worm.Energy + 9 + worm.House * 2); }
                else worm.Energy = Math.Min(100, worm.Energy + 2.2 + worm.House);
                return 0.05 + ((worm.Energy - before) / 13.0);
            }
            if (action == 2)
            {
                // Scans the four neighbours from a random start and keeps the free, in-bounds cell
                // with the most food. Strict > keeps the first of equal cells, so the random start
                // breaks ties.
                int start = random.Next(4), bestX = worm.X, bestY = worm.Y, bestFood = -1;
                for (int n = 0; n < 4; n++)
                {
                    int d = (start + n) % 4, x = worm.X + DeltaX[d], y = worm.Y + DeltaY[d];
                    if (Inside(x, y) && !Occupied(x, y) && Foods[y][x] > bestFood) { bestX = x; bestY = y; bestFood = Foods[y][x]; }
                }
                if (bestFood < 0) return -0.08;
                worm.X = bestX; worm.Y = bestY; worm.Energy = Math.Max(5, worm.Energy - .6);
                // The reward grows with the food found: 8 food gives 0.12 + 0.2 = 0.32.
                return 0.12 + bestFood / 40.0;
            }
            if (action == 3)
            {
                Worm partner = FindTradePartner(worm);
                if (partner == null) { worm.Stress = Math.Min(100, worm.Stress + 3); return -0.04; }
                // The worm with more food sells one unit to the other at 15..25; FindTradePartner
                // already ensured the food counts differ by at least 2.
                Worm seller = worm.Food > partner.Food ? worm : partner, buyer = seller == worm ? partner : worm;
                long price = 15 + random.Next(11);
                if (seller.Food <= 0 || buyer.Balance < price || buyer.Food >= 1000) { worm.Stress = Math.Min(100, worm.Stress + 3); return -0.04; }
                Trade(seller, buyer, 1, price);
                return 0.70;
            }
            if (action == 5)
            {
                if (worm.House >= 3 || worm.Food < 3 || worm.Balance < HouseCost(worm)) return -0.05;
                Build(worm, false); return 0.85;
            }
            if (action == 6)
            {
                if (worm.Garden >= 3 || worm.Food < 2 || worm.Balance < GardenCost(worm)) return -0.05;
                Build(worm, true); return 0.90;
            }
            if (action == 7)
            {
                // A reserve above 5 guarantees BuyQuote's amount < TokenReserve check passes for
                // 1..5 tokens.
                if (TokenReserve <= 5) return -0.03;
                long amount = 1 + random.Next(5), cost = BuyQuote(amount);
                if (worm.Balance < cost) return -0.03;
                BuyTokens(worm, amount); return 0.25;
            }
            if (action == 8)
            {
                if (worm.Tokens <= 0) return -0.03;
                SellTokens(worm, Math.Min(worm.Tokens, 1 + random.Next(5))); return 0.25;
            }
            // Reproduction needs a random roll of 0.15 × Energy/100 unless forced; a failed roll
            // returns 0, while a failed Reproduce returns −0.03.
            if (forced || random.NextDouble() < 0.15 * worm.Energy / 100.0)
            {
                if (!Reproduce(worm, forced, null, null)) return -0.03;
                return 0.8;
            }
            return 0;
        }

        /// <summary>
        /// Starts at a random index and returns the first other worm within Manhattan distance 4
        /// whose food differs by at least 2; returns null when there is none.
        /// </summary>
        private Worm FindTradePartner(Worm worm)
        {
            if (Worms.Count < 2) return null;
            int start = random.Next(Worms.Count);
            for (int n = 0; n < Worms.Count; n++)
            {
                Worm candidate = Worms[(start + n) % Worms.Count];
                if (candidate.Id != worm.Id && Math.Abs(candidate.X - worm.X) + Math.Abs(candidate.Y - worm.Y) <= 4 && Math.Abs(candidate.Food - worm.Food) >= 2)
                    return candidate;
            }
            return null;
        }

        /// <summary>
        /// Each level costs more: a house costs 200, 400 and 600, and a garden 120, 240 and 360.
        /// </summary>
        private static long HouseCost(Worm worm) { return 200 * (worm.House + 1); }
        private static long GardenCost(Worm worm) { return 120 * (worm.Garden + 1); }

        /// <summary>
        /// Takes a 25% tax, carrying the remainder so fractions are not lost: measured = gross +
        /// remainder, tax = measured/4, and the new remainder is measured%4. Four gathers of 25 pay
        /// tax 6, 6, 6 and 7, exactly 25 in total. Callers must already have taken gross from some
        /// other holder to keep the supply constant.
        /// </summary>
        public void CreditRevenue(Worm worm, long gross)
        {
            if (gross < 0 || gross > CurrencySupply) throw new InvalidOperationException("Некорректная выручка.");
            long measured = gross + worm.TaxRemainder, tax = measured / 4;
            worm.TaxRemainder = (int)(measured % 4);
            worm.Balance += gross - tax;
            worm.TaxesPaid += tax;
            PensionFund += tax;
            TaxCollected += tax;
        }

        /// <summary>
        /// A worm counts as elderly 20 days of real time after birth (20 × 864,000,000,000 ticks).
        /// Each call decays health, pays back pensions, then treats automatically.
        /// </summary>
        private void ProcessAging()
        {
            long now = DateTime.UtcNow.Ticks;
            foreach (Worm worm in Worms)
            {
                const long elderlyAge = 17280000000000L; // 20 days in ticks
                long start = worm.BornUtcTicks + elderlyAge;
                long decayStart = Math.Max(start, worm.LastHealthUtcTicks);
                // Health loses 5 per day since the later of the elderly moment and the last check.
                // For a worm born 21 days ago and last checked 2 days ago, decay counts from day
                // 20, one day, so health drops to 95.
                if (now > decayStart) worm.Health = Math.Max(0, worm.Health - (now - decayStart) / (double)TimeSpan.TicksPerDay * 5);
                worm.LastHealthUtcTicks = now;
                if (now < start) continue;
                // With no pension yet, the cursor starts one day before the elderly moment, so the
                // first 50 is due on reaching it. A worm 21 days old is owed 2 days, that is 100.
                long pensionStart = worm.LastPensionUtcTicks > 0 ? worm.LastPensionUtcTicks : start - TimeSpan.TicksPerDay;
                long paidDays = Math.Max(0, (now - pensionStart) / TimeSpan.TicksPerDay);
                // At most ten days are paid back; older days are dropped once a payment moves the
                // cursor.
                if (paidDays > 10) { paidDays = 10; pensionStart = now - TimeSpan.TicksPerDay * 10; }
                for (int paid = 0; paid < paidDays && PensionFund >= 50; paid++)
                {
                    PensionFund -= 50;
                    worm.Balance += 50;
                    PensionsPaid += 50;
                    pensionStart += TimeSpan.TicksPerDay;
                    worm.LastPensionUtcTicks = pensionStart;
                }
                // Treatment here never throws, because health is below 70 and the balance is at
                // least 25.
                if (worm.Health < 70 && worm.Balance >= 25) Treat(worm);
            }
        }

        /// <summary>
        /// Costs 25, which goes to the bank, and restores 30 health capped at 100; it throws for a
        /// fully healthy worm or a short balance.
        /// </summary>
        private void Treat(Worm worm)
        {
            if (worm.Health >= 100) throw new ArgumentException("Червячок уже здоров.");
            if (worm.Balance < 25) throw new ArgumentException("На лечение нужно 25 харчы.");
            worm.Balance -= 25; Bank += 25;
            worm.Health = Math.Min(100, worm.Health + 30);
            worm.Action = "treat"; MedicalTreatments++;
            Log("medical", worm.Name + " получил лечение за 25 харчы.", worm.Id);
        }

        /// <summary>
        /// 50 per elderly worm with a floor of 200, so six elderly worms reserve 300.
        /// </summary>
        private long PensionReserve()
        {
            int elderly = 0;
            long now = DateTime.UtcNow.Ticks;
            foreach (Worm worm in Worms)
                if (now - worm.BornUtcTicks >= 17280000000000L) elderly++;
            return Math.Max(200, elderly * 50);
        }

        /// <summary>
        /// Accrues 57,000 per whole elapsed day, at most 30 days per call; the cursor moves only by
        /// the days accrued, so longer gaps catch up over later calls. Whole days are then paid
        /// from the pension fund while it stays at or above the reserve, and anything unpaid stays
        /// due. A fund of 60,000 with reserve 200 pays one day and leaves 3,000.
        /// </summary>
        private void ProcessMinistry()
        {
            long now = DateTime.UtcNow.Ticks;
            long accrued = Math.Max(0, (now - MinistryLastPaymentUtcTicks) / TimeSpan.TicksPerDay);
            long capped = Math.Min(30, accrued);
            if (capped > 0) { MinistryDue = checked(MinistryDue + capped * MinistryDailyBudget); MinistryLastPaymentUtcTicks += capped * TimeSpan.TicksPerDay; }
            long pensionReserve = PensionReserve();
            // Unpaid days keep accumulating, so a later tax inflow pays the arrears in full days.
            while (MinistryDue >= MinistryDailyBudget && PensionFund - MinistryDailyBudget >= pensionReserve)
            {
                PensionFund -= MinistryDailyBudget; MinistryBalance += MinistryDailyBudget; MinistryPaid += MinistryDailyBudget; MinistryDue -= MinistryDailyBudget;
                Log("ministry", "Министерство развития получило дневной бюджет 57000 харчы.", 0);
            }
        }

        private void SpendTreasury(string kind, int amount) { SpendProject(kind, amount, false); }

        /// <summary>
        /// Territory always costs 200 and decoration 100; only token_support uses amount. Projects
        /// pay the bank and add a map marker. Token support adds cash to the pool without changing
        /// the reserve, so the price rises: 1,000,000/1,000,000 plus 200 gives 1.0002. An unknown
        /// kind gets price 0 and throws.
        /// </summary>
        private void SpendProject(string kind, int amount, bool ministry)
        {
            long price = kind == "territory" ? 200 : kind == "decoration" ? 100 : kind == "token_support" ? amount : 0;
            if (price <= 0) throw new ArgumentException("Проекты: territory, decoration, token_support.");
            if (ministry && MinistryBalance < price) throw new ArgumentException("В бюджете министерства недостаточно средств.");
            if (!ministry && PensionFund - price < PensionReserve()) throw new ArgumentException("В общей сумке недостаточно средств после пенсионного резерва.");
            if (kind != "token_support" && (PublicProjects.Count >= 64 || (kind == "territory" && DevelopmentLevel >= 32) || (kind == "decoration" && DecorationLevel >= 64)))
                throw new ArgumentException("Достигнут предел общественных проектов.");
            if (ministry) { MinistryBalance -= price; MinistrySpending += price; } else PensionFund -= price;
            PublicSpending += price;
            // Token support is not a map project, so it is exempt from the 64-project limit and
            // the level caps.
            if (kind == "token_support") { ExchangeCash += price; TokenSupportSpent += price; RememberPrice(); }
            else
            {
                Bank += price;
                PublicProjects.Add(new PublicProject { X = random.Next(GridSize), Y = random.Next(GridSize), Kind = kind });
                if (kind == "territory") DevelopmentLevel++; else DecorationLevel++;
            }
            Log(ministry ? "ministry" : "treasury", (ministry ? "Министерство развития: " : "Общая сумка: ") + kind + ", " + price + " харчы.", 0);
        }

        /// <summary>
        /// A garden needs 2 food, a house 3, plus the level cost.
        /// </summary>
        private void Build(Worm worm, bool garden)
        {
            long price = garden ? GardenCost(worm) : HouseCost(worm);
            int food = garden ? 2 : 3;
            if ((garden ? worm.Garden : worm.House) >= 3) throw new ArgumentException("Достигнут максимальный уровень постройки.");
            if (worm.Food < food || worm.Balance < price) throw new ArgumentException("Для постройки нужны еда и харчы.");
            worm.Food -= food; worm.Balance -= price; Bank += price;
            // The location is fixed only by the first level, so the building stays put when the
            // worm moves.
            if (garden) { if (worm.Garden == 0) { worm.GardenX = worm.X; worm.GardenY = worm.Y; } worm.Garden++; }
            else { if (worm.House == 0) { worm.HomeX = worm.X; worm.HomeY = worm.Y; } worm.House++; }
            worm.Action = garden ? "build_garden" : "build_house";
            Log("build", worm.Name + (garden ? " устроил огород." : " построил дом."), worm.Id);
        }

        public double TokenPrice { get { return (double)ExchangeCash / TokenReserve; } }

        /// <summary>
        /// Keeps the constant product: cost = ceil(k/(reserve − amount)) − cash, rounded up in the
        /// pool's favour. At 1,000,000/1,000,000, buying 10 costs ceil(10^12/999,990) − 10^6 = 11.
        /// Decimal keeps the division exact before rounding.
        /// </summary>
        public long BuyQuote(long amount)
        {
            if (amount < 1 || amount >= TokenReserve) throw new ArgumentException("Недостаточно токенов в обменнике.");
            decimal constant = (decimal)ExchangeCash * TokenReserve;
            return checked((long)decimal.Ceiling(constant / (TokenReserve - amount)) - ExchangeCash);
        }

        /// <summary>
        /// Gives floor(cash − k/(reserve + amount)), rounded down in the pool's favour. Selling 5
        /// at 1,000,000/1,000,000 gives floor(4.999975) = 4.
        /// </summary>
        public long SellQuote(long amount)
        {
            if (amount < 1 || amount > TokenSupply) throw new ArgumentException("Некорректное количество токенов.");
            decimal constant = (decimal)ExchangeCash * TokenReserve;
            return (long)decimal.Floor((decimal)ExchangeCash - constant / checked(TokenReserve + amount));
        }

        /// <summary>
        /// Purchase money goes straight into the pool untaxed.
        /// </summary>
        private void BuyTokens(Worm worm, long amount)
        {
            long cost = BuyQuote(amount);
            if (worm.Balance < cost) throw new ArgumentException("Недостаточно харчы для покупки Ө.");
            worm.Balance -= cost; ExchangeCash += cost; TokenReserve -= amount; worm.Tokens += amount;
            worm.Action = "buy_token"; RememberPrice();
        }

        /// <summary>
        /// Sale proceeds leave the pool as taxed revenue.
        /// </summary>
        private void SellTokens(Worm worm, long amount)
        {
            if (worm.Tokens < amount) throw new ArgumentException("Недостаточно токенов Ө.");
            long gross = SellQuote(amount);
            worm.Tokens -= amount; TokenReserve += amount; ExchangeCash -= gross;
            CreditRevenue(worm, gross); worm.Action = "sell_token"; RememberPrice();
        }

        private void RememberPrice()
        {
            PriceHistory.Add(TokenPrice);
            if (PriceHistory.Count > 80) PriceHistory.RemoveAt(0);
        }

        /// <summary>
        /// The seller's proceeds are taxed: one unit at 100 leaves the seller +75 and the pension
        /// fund +25.
        /// </summary>
        private void Trade(Worm seller, Worm buyer, int amount, long priceEach)
        {
            long total = checked(priceEach * amount);
            if (seller.Id == buyer.Id) throw new ArgumentException("Продавец и покупатель должны быть разными.");
            if (seller.Food < amount) throw new ArgumentException("У продавца недостаточно еды.");
            if (buyer.Food + amount > 1000) throw new ArgumentException("Склад покупателя заполнен.");
            if (buyer.Balance < total) throw new ArgumentException("У покупателя недостаточно харчы.");
            seller.Food -= amount; buyer.Food += amount; buyer.Balance -= total;
            CreditRevenue(seller, total); seller.Action = "sell"; buyer.Action = "buy"; Trades++;
            Log("trade", buyer.Name + " купил еду у " + seller.Name + " за " + total + " харчы.", buyer.Id);
            if (Trades % 25 == 0) TemplateSpeak(buyer, 2);
        }

        /// <summary>
        /// Pairs parent with an adjacent mate and places 1..3 children (rarely 7) on free cells
        /// within distance 2. An explicit target cell is put first in the list and skipped by the
        /// scan, so it is not listed twice. Returns false without changing anything when the
        /// parent, the mate or the space does not qualify.
        /// </summary>
        private bool Reproduce(Worm parent, bool forced, int? targetX, int? targetY)
        {
            // Age counts ticks here. The parent needs a free slot, a preference other than none,
            // age ≥ 20, a 180-tick cooldown and energy ≥ 55, or 20 when forced.
            if (UsedPopulationSlots() >= MaxWorms || parent.PartnerPreference == "none" || parent.Age < 20 || Ticks - parent.LastBirthTick < 180 || parent.Energy < (forced ? 20 : 55)) return false;
            Worm mate = null;
            int start = random.Next(Worms.Count);
            for (int n = 0; n < Worms.Count; n++)
            {
                Worm candidate = Worms[(start + n) % Worms.Count];
                // The mate must sit at Manhattan distance exactly 1, meet the same age and
                // cooldown rules with energy ≥ 45 (20 when forced), be autonomous unless forced,
                // and both must accept each other's gender.
                if (candidate.Id != parent.Id && (forced || candidate.Controller == "autonomous") && candidate.Age >= 20 && Ticks - candidate.LastBirthTick >= 180 &&
                    candidate.Energy >= (forced ? 20 : 45) && Math.Abs(candidate.X - parent.X) + Math.Abs(candidate.Y - parent.Y) == 1 &&
                    Accepts(parent, candidate) && Accepts(candidate, parent)) { mate = candidate; break; }
            }
            if (mate == null) return false;
            var free = new List<int[]>();
            if (targetX.HasValue)
            {
                int x = targetX.Value, y = targetY.Value;
                if (!Inside(x, y) || Occupied(x, y) || Math.Abs(x - parent.X) + Math.Abs(y - parent.Y) > 2) return false;
                free.Add(new[] { x, y });
            }
            for (int dy = -2; dy <= 2; dy++)
                for (int dx = -2; dx <= 2; dx++)
                { int x = parent.X + dx, y = parent.Y + dy; if (Math.Abs(dx) + Math.Abs(dy) <= 2 && Inside(x, y) && !Occupied(x, y) && (!targetX.HasValue || x != targetX.Value || y != targetY.Value)) free.Add(new[] { x, y }); }
            if (free.Count == 0) return false;
            // 1% chance of seven, otherwise 1..3. Seven falls back to 1..3 when fewer than seven
            // cells or slots remain, and born never exceeds what is available.
            int litter = random.NextDouble() < 0.01 ? 7 : random.Next(1, 4);
            int available = Math.Min(free.Count, MaxWorms - UsedPopulationSlots());
            if (litter == 7 && available < 7) litter = random.Next(1, 4);
            int born = Math.Min(litter, available);
            // Each parent gives up a quarter of its money and tokens and half of its food into
            // pools shared by the litter. Flooring the same quotient on both sides conserves every
            // unit.
            long inheritedMoney = parent.Balance / 4 + mate.Balance / 4;
            long inheritedTokens = parent.Tokens / 4 + mate.Tokens / 4;
            int inheritedFood = parent.Food / 2 + mate.Food / 2;
            parent.Balance -= parent.Balance / 4; mate.Balance -= mate.Balance / 4;
            parent.Tokens -= parent.Tokens / 4; mate.Tokens -= mate.Tokens / 4;
            parent.Food -= parent.Food / 2; mate.Food -= mate.Food / 2;
            for (int child = 0; child < born; child++)
            {
                int pick = targetX.HasValue && child == 0 ? 0 : random.Next(free.Count);
                int[] spot = free[pick]; free.RemoveAt(pick);
                Worm baby = NewWorm(spot[0], spot[1], parent);
                baby.SecondParentId = mate.Id; baby.SecondParentGlobalId = mate.GlobalId;
                // The mate's entitlement also passes on. If both parents were entitled the child
                // is labelled AI; if only the mate was, the child takes the mate's label and
                // roots.
                if (mate.ApiEntitled) { baby.AgentName = baby.ApiEntitled ? "AI" : mate.AgentName; baby.ApiEntitled = true; if (baby.ApiLineageRootId == 0) baby.ApiLineageRootId = mate.ApiLineageRootId;
                    if (string.IsNullOrEmpty(baby.GlobalLineageRoot)) baby.GlobalLineageRoot = mate.GlobalLineageRoot; }
                baby.Generation = Math.Max(parent.Generation, mate.Generation) + 1;
                baby.PreviousX = parent.X; baby.PreviousY = parent.Y;
                int remainingSlots = born - child;
                // Dividing by the children still to place spreads the remainder: a 200 pool over
                // three gives 66, 67 and 67.
                baby.Balance = inheritedMoney / remainingSlots; inheritedMoney -= baby.Balance;
                baby.Tokens = inheritedTokens / remainingSlots; inheritedTokens -= baby.Tokens;
                baby.Food = inheritedFood / remainingSlots; inheritedFood -= baby.Food;
                // Blends both parents to 85% of their average plus noise, replacing the
                // single-parent values NewWorm set.
                for (int i = 0; i < baby.Q.Length; i++) baby.Q[i] = (parent.Q[i] + mate.Q[i]) * 0.425 + (random.NextDouble() - .5) * .04;
                Worms.Add(baby);
                // Births is only updated after the loop, so the whole litter sees the same count
                // here.
                if (baby.Id <= 10 || Births % 20 == 0) TemplateSpeak(baby, 0);
            }
            parent.LastBirthTick = mate.LastBirthTick = Ticks;
            parent.Energy = Math.Max(5, parent.Energy - 15); mate.Energy = Math.Max(5, mate.Energy - 15);
            parent.Action = mate.Action = "reproduce"; Births += born; Litters++;
            Log("birth", parent.Name + " и " + mate.Name + ": " + born + (born == 7 ? " детей — многодетная семья." : " детей."), parent.Id);
            return true;
        }

        /// <summary>
        /// A worm accepts a partner only when its preference is any or matches the partner's
        /// gender; none accepts nobody.
        /// </summary>
        private static bool Accepts(Worm worm, Worm partner)
        {
            return worm.PartnerPreference != "none" && (worm.PartnerPreference == "any" || worm.PartnerPreference == partner.Gender);
        }

        /// <summary>
        /// Removes worms whose real age reached LifespanDays. Money and tokens go to the first
        /// living child by either parent link, else to the first living worm, else back to the bank
        /// and token reserve. Defense tokens always return to the society reserve, so all three
        /// supplies stay whole.
        /// </summary>
        private void RemoveExpired()
        {
            long now = DateTime.UtcNow.Ticks;
            var living = new List<Worm>();
            var elders = new List<Worm>();
            foreach (Worm worm in Worms)
                if ((now - worm.BornUtcTicks) / (double)TimeSpan.TicksPerDay >= worm.LifespanDays) elders.Add(worm); else living.Add(worm);
            foreach (Worm worm in elders)
            {
                Worm heir = null;
                foreach (Worm child in living) if (child.ParentId == worm.Id || child.SecondParentId == worm.Id) { heir = child; break; }
                if (heir == null && living.Count > 0) heir = living[0];
                if (heir != null) { heir.Balance += worm.Balance; heir.Tokens += worm.Tokens; }
                else { Bank += worm.Balance; TokenReserve += worm.Tokens; }
                Society.KomuskelReserve += worm.DefenseTokens;
                // If the last Aital or Kesha dies, the first autonomous living worm takes the name
                // and controller, and for Aital also the API entitlement and both lineage roots.
                if ((worm.Name == "Aital" || worm.Name == "Kesha") && !living.Exists(candidate => candidate.Name == worm.Name))
                {
                    foreach (Worm candidate in living)
                        if (candidate.Controller == "autonomous")
                        {
                            candidate.Controller = worm.Name == "Aital" ? "agent" : "human";
                            candidate.Name = worm.Name == "Aital" ? "Aital" : "Kesha";
                            candidate.AgentName = worm.Name == "Aital" ? worm.AgentName : "";
                            if (worm.Name == "Aital") { candidate.ApiEntitled = true; candidate.ApiLineageRootId = worm.ApiLineageRootId; candidate.GlobalLineageRoot = worm.GlobalLineageRoot; }
                            break;
                        }
                }
                Deaths++;
                Log("death", worm.Name + " завершил жизнь после " + worm.LifespanDays + " дней. Наследство сохранено.", worm.Id);
            }
            // The list is replaced only when someone died, and the price is sampled once more.
            if (elders.Count > 0) { Worms = living; RememberPrice(); }
        }

        /// <summary>
        /// Default target for commands that omit an id; 0 on an empty world, which Find then
        /// rejects.
        /// </summary>
        private int FirstId()
        {
            return Worms.Count > 0 ? Worms[0].Id : 0;
        }

        private static bool Inside(int x, int y) { return x >= 0 && y >= 0 && x < GridSize && y < GridSize; }

        /// <summary>
        /// Linear scan over all worms, so cell checks cost O(population).
        /// </summary>
        private bool Occupied(int x, int y)
        {
            for (int i = 0; i < Worms.Count; i++) if (Worms[i].X == x && Worms[i].Y == y) return true;
            return false;
        }

        private Worm Find(int id)
        {
            for (int i = 0; i < Worms.Count; i++) if (Worms[i].Id == id) return Worms[i];
            throw new ArgumentException("Червячок с таким id не найден.");
        }

        /// <summary>
        /// Keeps only the newest 80 events.
        /// </summary>
        private void Log(string kind, string text, int id)
        {
            Events.Add(new WorldEvent { Tick = Ticks, Kind = kind, Text = text, WormId = id });
            if (Events.Count > 80) Events.RemoveAt(0);
        }

        /// <summary>
        /// Keeps the newest 80 messages. Own messages get transport local; external ones take the
        /// given transport or default to lan.
        /// </summary>
        private void AddMessage(string speaker, string language, string message, string sourceWorld, bool external, string transport = null)
        {
            Messages.Add(new ChatMessage { Id = NextMessageId++, Tick = Ticks, Speaker = speaker, Language = language,
                Text = message, WorldId = sourceWorld, External = external, Transport = !external ? "local" : transport ?? "lan" });
            if (Messages.Count > 80) Messages.RemoveAt(0);
        }

        /// <summary>
        /// Speaks only for autonomous worms; the topic is clamped to 0..3 and an unknown language
        /// falls back to the first row.
        /// </summary>
        private void TemplateSpeak(Worm worm, int topic)
        {
            if (worm.Controller != "autonomous") return;
            string[][] messages =
            {
                new[] {"Привет! Я изучаю свой мир.","Собираю еду и берегу энергию.","Кто хочет купить еду за харчы?","Учусь выбирать полезные действия."},
                new[] {"Hello! I am exploring my world.","I am gathering food and saving energy.","Who wants to trade food for kharchy?","I am learning from my actions."},
                new[] {"¡Hola! Estoy explorando mi mundo.","Recojo comida y ahorro energía.","¿Quién quiere comprar comida con kharchy?","Aprendo de mis acciones."},
                new[] {"Дорообо!","Махтал!","Дорообо!","Махтал!"},
                new[] {"你好！我在探索这个世界。","我在收集食物，保存能量。","谁想用哈рчы买食物？","我从自己的行动中学习。"}
            };
            int language = Array.IndexOf(Languages, worm.Language); if (language < 0) language = 0;
            AddMessage(worm.Name, worm.Language, messages[language][Math.Max(0, Math.Min(3, topic))], WorldId, false, null);
        }

        /// <summary>
        /// Outbound migrants keep their slot, so a rejected traveller can always return without
        /// exceeding MaxWorms.
        /// </summary>
        private int UsedPopulationSlots()
        {
            return Worms.Count + (MigrationOutbox == null ? 0 : MigrationOutbox.Count);
        }

        /// <summary>
        /// Compares two parseable GUIDs by value, so N and D formats match; any other pair of
        /// values is compared ordinally, ignoring case.
        /// </summary>
        internal static bool SameWorld(string a, string b)
        {
            Guid ga, gb;
            if (Guid.TryParse(a, out ga) && Guid.TryParse(b, out gb)) return ga == gb;
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Rejects unparseable or all-zero values and returns the hyphenated D form.
        /// </summary>
        private static string GuidValue(string value, string label)
        {
            Guid parsed;
            if (!Guid.TryParse(value, out parsed) || parsed == Guid.Empty) throw new ArgumentException("Некорректный " + label + ".");
            return parsed.ToString("D");
        }

        private Worm ByGlobalId(string id)
        {
            foreach (Worm worm in Worms) if (worm.GlobalId == id) return worm;
            return null;
        }

        /// <summary>
        /// Adopts an externally assigned id. A different id is refused once migration history
        /// exists, since outbox entries and receipts name the old one. Worms whose origin was the
        /// previous id are relabelled.
        /// </summary>
        public void BindWorldIdentity(string id)
        {
            id = GuidValue(id, "ID мира");
            if (!SameWorld(WorldId, id) &&
                ((MigrationOutbox != null && MigrationOutbox.Count > 0) || (MigrationReceipts != null && MigrationReceipts.Count > 0)))
                throw new InvalidOperationException("Нельзя менять личность мира с историей переселений.");
            string previous = WorldId;
            WorldId = id;
            foreach (Worm worm in Worms) if (SameWorld(worm.OriginWorldId, previous)) worm.OriginWorldId = id;
            EnsureGlobalMetadata();
        }

        /// <summary>
        /// Normalizes identity fields for worlds saved without them: missing or non-N GlobalIds are
        /// filled or reformatted, and null links become empty.
        /// </summary>
        private void EnsureGlobalMetadata()
        {
            if (MigrationOutbox == null) MigrationOutbox = new List<WorldMigrationOutbox>();
            if (MigrationReceipts == null) MigrationReceipts = new List<WorldMigrationReceipt>();
            foreach (Worm worm in Worms)
            {
                if (string.IsNullOrEmpty(worm.GlobalId)) worm.GlobalId = Guid.NewGuid().ToString("N");
                Guid normalized;
                if (Guid.TryParse(worm.GlobalId, out normalized)) worm.GlobalId = normalized.ToString("N");
                if (string.IsNullOrEmpty(worm.OriginWorldId)) worm.OriginWorldId = WorldId;
                if (worm.ParentGlobalId == null) worm.ParentGlobalId = "";
                if (worm.SecondParentGlobalId == null) worm.SecondParentGlobalId = "";
                if (worm.GlobalLineageRoot == null) worm.GlobalLineageRoot = "";
            }
            foreach (Worm worm in Worms)
            {
                if (worm.ParentId > 0 && worm.ParentGlobalId.Length == 0)
                {
                    Worm parent = Worms.Find(item => item.Id == worm.ParentId);
                    // A parent that is no longer present becomes the text originWorldId#localId,
                    // so the link still names a unique worm across worlds.
                    worm.ParentGlobalId = parent == null ? worm.OriginWorldId + "#" + worm.ParentId : parent.GlobalId;
                }
                if (worm.SecondParentId > 0 && worm.SecondParentGlobalId.Length == 0)
                {
                    Worm partner = Worms.Find(item => item.Id == worm.SecondParentId);
                    worm.SecondParentGlobalId = partner == null ? worm.OriginWorldId + "#" + worm.SecondParentId : partner.GlobalId;
                }
                if (worm.ApiEntitled && worm.GlobalLineageRoot.Length == 0)
                {
                    Worm root = Worms.Find(item => item.Id == worm.ApiLineageRootId);
                    worm.GlobalLineageRoot = root == null ? worm.OriginWorldId + "#" + worm.ApiLineageRootId : root.GlobalId;
                }
            }
        }

        /// <summary>
        /// Used after a transfer completes: a missing Aital or Kesha is recreated from the first
        /// autonomous worm born in this world. A name held by an outbound migrant counts as
        /// present, so it is not duplicated while the transfer is pending.
        /// </summary>
        public void EnsureAvatars()
        {
            string[] names = { "Aital", "Kesha" };
            foreach (string name in names)
            {
                if (Worms.Exists(worm => worm.Name == name) || MigrationOutbox.Exists(item => item.Worm.Name == name)) continue;
                Worm candidate = Worms.Find(worm => worm.Controller == "autonomous" && SameWorld(worm.OriginWorldId, WorldId));
                if (candidate == null) continue;
                candidate.Name = name;
                candidate.Controller = name == "Aital" ? "agent" : "human";
                candidate.AgentName = name == "Aital" ? "AI" : "";
                if (name == "Aital") { candidate.ApiEntitled = true; candidate.ApiLineageRootId = candidate.Id; candidate.GlobalLineageRoot = candidate.GlobalId; }
            }
        }

        /// <summary>
        /// Deep copy by serializing and deserializing, so the copy shares no arrays with the
        /// original.
        /// </summary>
        private static Worm CopyWorm(Worm worm)
        {
            var serializer = new JavaScriptSerializer();
            return serializer.Deserialize<Worm>(serializer.Serialize(worm));
        }

        /// <summary>
        /// Like ReadInt but for 64-bit values with no range; null, booleans and non-integers throw.
        /// </summary>
        private static long ReadLong(Dictionary<string, object> args, string key, long fallback)
        {
            object raw; if (!args.TryGetValue(key, out raw)) return fallback;
            long value; if (raw == null || raw is bool || !long.TryParse(Convert.ToString(raw, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value)) throw new ArgumentException("Некорректный параметр " + key + ".");
            return value;
        }

        /// <summary>
        /// Builds the wire form of a pending transfer. The three date fields become invariant
        /// strings so the full 64-bit tick values survive JSON readers that hold numbers as
        /// doubles.
        /// </summary>
        private Dictionary<string, object> MigrationPayload(WorldMigrationOutbox item)
        {
            var serializer = new JavaScriptSerializer();
            var worm = serializer.Deserialize<Dictionary<string, object>>(serializer.Serialize(item.Worm));
            string[] dateFields = { "BornUtcTicks", "LastPensionUtcTicks", "LastHealthUtcTicks" };
            foreach (string field in dateFields) worm[field] = Convert.ToString(worm[field], System.Globalization.CultureInfo.InvariantCulture);
            return new Dictionary<string, object> { { "protocol", "worm-migration-v1" }, { "transferId", item.TransferId }, { "sourceWorldId", item.SourceWorldId },
                { "targetWorldId", item.TargetWorldId }, { "transport", item.Transport }, { "preparedUtcTicks", item.PreparedUtcTicks.ToString(System.Globalization.CultureInfo.InvariantCulture) },
                { "sourceTicks", item.SourceTicks }, { "remainingBirthCooldown", item.RemainingBirthCooldown }, { "worm", worm } };
        }

        /// <summary>
        /// The receipt form that finish_migration and reject_migration later check field by field.
        /// </summary>
        private static Dictionary<string, object> ReceiptPayload(WorldMigrationReceipt receipt)
        {
            return new Dictionary<string, object> { { "ok", true }, { "persisted", true }, { "status", receipt.Status },
                { "transferId", receipt.TransferId }, { "sourceWorldId", receipt.SourceWorldId }, { "targetWorldId", receipt.TargetWorldId },
                { "globalId", receipt.GlobalId }, { "localWormId", receipt.LocalWormId }, { "reason", receipt.Reason },
                { "recordedUtcTicks", receipt.RecordedUtcTicks.ToString(System.Globalization.CultureInfo.InvariantCulture) } };
        }

        private WorldMigrationReceipt FindReceipt(string transferId, string direction)
        {
            return MigrationReceipts.Find(receipt => receipt.TransferId == transferId && receipt.Direction == direction);
        }

        /// <summary>
        /// The record cap is enforced only for incoming transfers. Outgoing completions remove one
        /// outbox entry before adding one receipt, so they never grow the total.
        /// </summary>
        private WorldMigrationReceipt RecordMigration(string id, string source, string target, string globalId,
            string direction, string status, string reason, int localId)
        {
            if (MigrationReceipts.Count + MigrationOutbox.Count >= MaxMigrationRecords && direction == "in")
                throw new InvalidOperationException("Журнал переселений заполнен.");
            var receipt = new WorldMigrationReceipt { TransferId = id, SourceWorldId = source, TargetWorldId = target,
                GlobalId = globalId, Direction = direction, Status = status, Reason = reason, LocalWormId = localId,
                RecordedUtcTicks = DateTime.UtcNow.Ticks };
            MigrationReceipts.Add(receipt); return receipt;
        }

        /// <summary>
        /// Prefers the given cell, otherwise takes the first free cell in row-major order; throws
        /// only when all 625 cells are taken.
        /// </summary>
        private int[] FreeArrivalCell(int preferredX, int preferredY)
        {
            if (Inside(preferredX, preferredY) && !Occupied(preferredX, preferredY)) return new[] { preferredX, preferredY };
            for (int y = 0; y < GridSize; y++)
                for (int x = 0; x < GridSize; x++)
                    if (!Occupied(x, y)) return new[] { x, y };
            throw new InvalidOperationException("В мире нет свободной клетки.");
        }

        /// <summary>
        /// On a clash the name becomes the first 42 characters, " · ", six characters of the origin
        /// id without hyphens, "-" and the local id. With a ten-digit id that is at most 62
        /// characters, under the 64 limit.
        /// </summary>
        private void UniqueArrivalName(Worm worm)
        {
            if (!Worms.Exists(current => current.Name == worm.Name) &&
                !MigrationOutbox.Exists(current => current.Worm.Name == worm.Name)) return;
            string baseName = worm.Name.Length > 42 ? worm.Name.Substring(0, 42) : worm.Name;
            string origin = worm.OriginWorldId.Replace("-", ""); string suffix = origin.Substring(0, Math.Min(6, origin.Length));
            worm.Name = baseName + " · " + suffix + "-" + worm.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Takes a Worm object directly or a dictionary. Keys must be Worm field names, ignoring
        /// case, and the serialized passport must stay within 16,384 characters.
        /// </summary>
        private static Worm ReadMigrant(object raw)
        {
            if (raw is Worm) return CopyWorm((Worm)raw);
            var dictionary = raw as Dictionary<string, object>;
            if (dictionary == null) throw new ArgumentException("worm должен быть объектом.");
            var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (FieldInfo field in typeof(Worm).GetFields()) allowed.Add(field.Name);
            foreach (string key in dictionary.Keys) if (!allowed.Contains(key)) throw new ArgumentException("Недопустимое поле паспорта червячка.");
            var serializer = new JavaScriptSerializer(); string json = serializer.Serialize(dictionary);
            if (json.Length > 16384) throw new ArgumentException("Паспорт червячка слишком большой.");
            return serializer.Deserialize<Worm>(json);
        }

        /// <summary>
        /// Checks every passport field against the ranges Validate enforces for residents, so an
        /// accepted or returned worm cannot make the world fail its next validation.
        /// </summary>
        private void ValidateMigrant(Worm worm)
        {
            if (worm == null || worm.Id < 1 || worm.Name == null || worm.Name.Length < 1 || worm.Name.Length > 64 ||
                Array.IndexOf(Languages, worm.Language) < 0 || worm.Action == null || worm.Action.Length > 64 ||
                (worm.Gender != "female" && worm.Gender != "male" && worm.Gender != "nonbinary") ||
                (worm.PartnerPreference != "female" && worm.PartnerPreference != "male" && worm.PartnerPreference != "any" && worm.PartnerPreference != "none") ||
                (worm.Controller != "autonomous" && worm.Controller != "agent" && worm.Controller != "human") ||
                (worm.Role != "worker" && worm.Role != "psychologist") || Array.IndexOf(ActionNames, worm.FavoriteActivity) < 0 ||
                (worm.AgentName != "" && worm.AgentName != "AI" && worm.AgentName != "Claude" && worm.AgentName != "Codex" && worm.AgentName != "ChatGPT" && worm.AgentName != "Gemini") ||
                worm.Age < 0 || worm.Generation < 0 || worm.ParentId < 0 || worm.SecondParentId < 0 || worm.LearnedActions < 0 ||
                worm.Balance < 0 || worm.Balance > CurrencySupply || worm.Tokens < 0 || worm.Tokens > TokenSupply ||
                worm.DefenseTokens < 0 || worm.DefenseTokens > TokenSupply ||
                worm.Food < 0 || worm.Food > 1000 || worm.House < 0 || worm.House > 3 || worm.Garden < 0 || worm.Garden > 3 ||
                worm.TaxRemainder < 0 || worm.TaxRemainder > 3 || worm.TaxesPaid < 0 || worm.LastBirthTick < -180 ||
                worm.BornUtcTicks < 1 || worm.BornUtcTicks > DateTime.UtcNow.AddMinutes(1).Ticks || worm.LifespanDays != 30 ||
                worm.LastPensionUtcTicks < 0 || worm.LastPensionUtcTicks > DateTime.UtcNow.AddMinutes(1).Ticks ||
                worm.LastHealthUtcTicks < 0 || worm.LastHealthUtcTicks > DateTime.UtcNow.AddMinutes(1).Ticks ||
                !Inside(worm.X, worm.Y) || !Inside(worm.PreviousX, worm.PreviousY) || !Inside(worm.HomeX, worm.HomeY) || !Inside(worm.GardenX, worm.GardenY) ||
                !FiniteRange(worm.Energy, 5, 100) || !FiniteRange(worm.Health, 0, 100) || !FiniteRange(worm.Stress, 0, 100) ||
                !FiniteRange(worm.Hue, 0, 0.9999999999999999) || worm.Q == null || worm.Q.Length != ActionNames.Length ||
                !GlobalMetadataValid(worm)) throw new ArgumentException("Некорректный паспорт червячка.");
            foreach (double value in worm.Q) if (!FiniteRange(value, -5, 5)) throw new ArgumentException("Некорректная память червячка.");
        }

        private static bool FiniteRange(double value, double minimum, double maximum)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value >= minimum && value <= maximum;
        }

        /// <summary>
        /// GlobalId must be a non-zero GUID, the links must stay within their lengths, and a global
        /// lineage root must be present exactly when the worm is API-entitled.
        /// </summary>
        private static bool GlobalMetadataValid(Worm worm)
        {
            Guid id;
            if (!Guid.TryParse(worm.GlobalId, out id) || id == Guid.Empty || string.IsNullOrEmpty(worm.OriginWorldId) ||
                worm.OriginWorldId.Length > 128 || worm.ParentGlobalId == null || worm.ParentGlobalId.Length > 192 ||
                worm.SecondParentGlobalId == null || worm.SecondParentGlobalId.Length > 192 ||
                worm.GlobalLineageRoot == null || worm.GlobalLineageRoot.Length > 192 ||
                ((worm.ApiEntitled ? worm.GlobalLineageRoot.Length == 0 : worm.GlobalLineageRoot.Length > 0)) ||
                worm.MigrationCount < 0) return false;
            return true;
        }

        /// <summary>
        /// Three phases: prepare on the source moves a worm into escrow, receive on the target
        /// accepts or rejects it and records a receipt, and finish or reject on the source settles
        /// against that receipt. Every step is keyed by transferId, so a repeated request returns
        /// the stored result instead of acting twice.
        /// </summary>
        private Dictionary<string, object> MigrationCommand(string command, Dictionary<string, object> args)
        {
            EnsureGlobalMetadata();
            // Lists every pending transfer in wire form so it can be delivered again after a
            // restart.
            if (command == "migration_outbox")
            {
                var records = new List<Dictionary<string, object>>();
                foreach (WorldMigrationOutbox pending in MigrationOutbox) records.Add(MigrationPayload(pending));
                return new Dictionary<string, object> { { "ok", true }, { "migrations", records } };
            }

            // Every command past this point requires a valid transferId.
            string transferId = GuidValue(ReadLimitedString(args, "transferId", 64, null), "transferId");
            if (command == "prepare_migration")
            {
                string target = GuidValue(ReadLimitedString(args, "targetWorldId", 128, null), "targetWorldId");
                if (SameWorld(target, WorldId)) throw new ArgumentException("Червячок уже в этом мире.");
                // Preparing again with the same id and target returns the same payload; reusing
                // the id for another target throws.
                WorldMigrationOutbox existing = MigrationOutbox.Find(item => item.TransferId == transferId);
                if (existing != null)
                {
                    if (!SameWorld(existing.TargetWorldId, target)) throw new ArgumentException("transferId уже относится к другому миру.");
                    return new Dictionary<string, object> { { "ok", true }, { "status", "prepared" }, { "transferId", transferId },
                        { "payload", MigrationPayload(existing) } };
                }
                // A transfer already settled returns its stored receipt instead of moving another
                // worm.
                WorldMigrationReceipt previous = FindReceipt(transferId, "out");
                if (previous != null) return ReceiptPayload(previous);
                if (MigrationReceipts.Count + MigrationOutbox.Count >= MaxMigrationRecords)
                    throw new InvalidOperationException("Журнал переселений заполнен; новое отправление не создано.");
                // The worm comes from wormId, else id, else the first worm.
                Worm source = Find(ReadInt(args, "wormId", ReadInt(args, "id", FirstId(), 0, int.MaxValue), 0, int.MaxValue));
                ValidateMigrant(source);
                string transport = ReadLimitedString(args, "transport", 8, "internet");
                if (transport != "internet" && transport != "lan") throw new ArgumentException("Транспорт: internet или lan.");
                Worm traveler = CopyWorm(source); traveler.MigrationCount = checked(traveler.MigrationCount + 1);
                // The money leaves Worms but stays counted through the outbox, so the bank is
                // unchanged. RemainingBirthCooldown: last birth at tick 100 and now tick 150 leave
                // 130.
                var outbox = new WorldMigrationOutbox { TransferId = transferId, SourceWorldId = WorldId, TargetWorldId = target,
                    Transport = transport, PreparedUtcTicks = DateTime.UtcNow.Ticks, SourceTicks = Ticks,
                    RemainingBirthCooldown = (int)Math.Max(0, 180 - (Ticks - source.LastBirthTick)), Worm = traveler };
                MigrationOutbox.Add(outbox); Worms.Remove(source);
                Log("migration", source.Name + " отправляется в другой мир.", source.Id);
                ValidateMoney();
                return new Dictionary<string, object> { { "ok", true }, { "status", "prepared" }, { "transferId", transferId },
                    { "payload", MigrationPayload(outbox) } };
            }

            // The target must be this world and the source another one; targetWorldId may be
            // omitted.
            if (command == "receive_migrant")
            {
                string sourceWorld = GuidValue(ReadLimitedString(args, "sourceWorldId", 128, null), "sourceWorldId");
                string target = args.ContainsKey("targetWorldId") ? GuidValue(ReadLimitedString(args, "targetWorldId", 128, null), "targetWorldId") : WorldId;
                if (!SameWorld(target, WorldId) || SameWorld(sourceWorld, WorldId)) throw new ArgumentException("Неверный маршрут переселения.");
                WorldMigrationReceipt previousIn = FindReceipt(transferId, "in");
                // A repeated delivery returns the first receipt, whether accepted or rejected,
                // without adding another worm.
                if (previousIn != null)
                {
                    if (!SameWorld(previousIn.SourceWorldId, sourceWorld)) throw new ArgumentException("transferId уже относится к другому отправителю.");
                    return ReceiptPayload(previousIn);
                }
                // A full journal returns pending without recording anything, so the sender can
                // retry later.
                if (MigrationReceipts.Count + MigrationOutbox.Count >= MaxMigrationRecords)
                    return new Dictionary<string, object> { { "ok", false }, { "status", "pending" }, { "persisted", false },
                        { "reason", "receipt_capacity" }, { "transferId", transferId } };
                // Any parsing or validation failure becomes the invalid_worm reason instead of an
                // exception.
                Worm migrant = null; string reason = "";
                try
                {
                    object rawWorm; if (!args.TryGetValue("worm", out rawWorm)) throw new ArgumentException("Нет паспорта червячка.");
                    migrant = ReadMigrant(rawWorm); ValidateMigrant(migrant);
                    migrant.GlobalId = Guid.Parse(migrant.GlobalId).ToString("N");
                    Guid normalized;
                    if (Guid.TryParse(migrant.ParentGlobalId, out normalized)) migrant.ParentGlobalId = normalized.ToString("N");
                    if (Guid.TryParse(migrant.SecondParentGlobalId, out normalized)) migrant.SecondParentGlobalId = normalized.ToString("N");
                    if (Guid.TryParse(migrant.GlobalLineageRoot, out normalized)) migrant.GlobalLineageRoot = normalized.ToString("N");
                }
                catch (ArgumentException) { reason = "invalid_worm"; }
                string globalId = migrant != null && GlobalMetadataValid(migrant) ? migrant.GlobalId : "";
                // Checks run in order and the first failure is kept; a rejection is recorded and
                // returned as a persisted receipt.
                if (reason.Length == 0 && (DateTime.UtcNow.Ticks - migrant.BornUtcTicks) / (double)TimeSpan.TicksPerDay >= migrant.LifespanDays) reason = "lifespan_elapsed";
                if (reason.Length == 0 && UsedPopulationSlots() >= MaxWorms) reason = "population_full";
                if (reason.Length == 0 && (ByGlobalId(migrant.GlobalId) != null ||
                    MigrationOutbox.Exists(item => item.Worm.GlobalId == migrant.GlobalId))) reason = "global_id_present";
                // The arrival's money must come from this world's bank, and its tokens from both
                // reserves, each leaving at least 1, so every world keeps exact supplies.
                if (reason.Length == 0 && Bank < migrant.Balance) reason = "bank_insufficient";
                if (reason.Length == 0 && (TokenReserve - migrant.Tokens < 1 || Society.KomuskelReserve - migrant.DefenseTokens < 1)) reason = "token_reserve_insufficient";
                if (reason.Length > 0)
                    return ReceiptPayload(RecordMigration(transferId, sourceWorld, target, globalId, "in", "rejected", reason, 0));

                // Missing means a full 180-tick cooldown.
                int remainingBirthCooldown = ReadInt(args, "remainingBirthCooldown", 180, 0, 180);
                int[] spot = FreeArrivalCell(migrant.X, migrant.Y);
                // Gets a fresh local id. Parent links are remapped by global id when those worms
                // live here and become 0 otherwise.
                migrant.Id = NextId++;
                Worm parent = ByGlobalId(migrant.ParentGlobalId), second = ByGlobalId(migrant.SecondParentGlobalId),
                    legacyRoot = ByGlobalId(migrant.GlobalLineageRoot);
                migrant.ParentId = parent == null ? 0 : parent.Id;
                migrant.SecondParentId = second == null ? 0 : second.Id;
                // An entitled arrival without its lineage root here becomes its own local root.
                migrant.ApiLineageRootId = migrant.ApiEntitled ? (legacyRoot == null ? migrant.Id : legacyRoot.Id) : 0;
                migrant.X = migrant.PreviousX = migrant.HomeX = migrant.GardenX = spot[0];
                migrant.Y = migrant.PreviousY = migrant.HomeY = migrant.GardenY = spot[1];
                // With Ticks 500 and 130 remaining, LastBirthTick becomes 450, so 130 ticks of
                // cooldown are left.
                migrant.LastBirthTick = Ticks - (180 - remainingBirthCooldown);
                UniqueArrivalName(migrant);
                Bank -= migrant.Balance; TokenReserve -= migrant.Tokens; Society.KomuskelReserve -= migrant.DefenseTokens;
                Worms.Add(migrant); MigrationsReceived++;
                WorldMigrationReceipt accepted = RecordMigration(transferId, sourceWorld, target, migrant.GlobalId, "in", "accepted", "", migrant.Id);
                Log("migration", migrant.Name + " прибыл из другого мира.", migrant.Id);
                ValidateMoney(); return ReceiptPayload(accepted);
            }

            // A repeated finish or reject returns the stored outgoing receipt without moving money
            // again.
            WorldMigrationReceipt previousOut = FindReceipt(transferId, "out");
            if (previousOut != null) return ReceiptPayload(previousOut);
            WorldMigrationOutbox item = MigrationOutbox.Find(candidate => candidate.TransferId == transferId);
            if (item == null) throw new ArgumentException("Переселение не найдено.");
            object rawReceipt; Dictionary<string, object> receipt;
            // Settling needs the destination's persisted receipt with matching transfer, worlds
            // and global id, and status accepted for finish or rejected for reject. A timeout
            // alone therefore cannot bring a traveller back.
            if (!args.TryGetValue("receipt", out rawReceipt) || !(rawReceipt is Dictionary<string, object>))
                throw new ArgumentException("Нужно сохранённое подтверждение принимающего мира.");
            receipt = (Dictionary<string, object>)rawReceipt; object persisted;
            if (!receipt.TryGetValue("persisted", out persisted) || !(persisted is bool) || !(bool)persisted ||
                GuidValue(ReadLimitedString(receipt, "transferId", 64, null), "transferId") != transferId ||
                !SameWorld(ReadLimitedString(receipt, "sourceWorldId", 128, null), item.SourceWorldId) ||
                !SameWorld(ReadLimitedString(receipt, "targetWorldId", 128, null), item.TargetWorldId) ||
                ReadLimitedString(receipt, "globalId", 64, null) != item.Worm.GlobalId ||
                ReadLimitedString(receipt, "status", 16, null) != (command == "finish_migration" ? "accepted" : "rejected"))
                throw new ArgumentException("Подтверждение не соответствует отправлению.");
            MigrationOutbox.Remove(item);
            if (command == "finish_migration")
            {
                // The target has paid out the same amounts from its own bank and reserves, so the
                // escrow returns to this world's bank and reserves.
                Bank += item.Worm.Balance; TokenReserve += item.Worm.Tokens; Society.KomuskelReserve += item.Worm.DefenseTokens;
                MigrationsSent++;
            }
            else
            {
                // The traveller returns with its original id and its escrowed money and tokens, on
                // its old cell if still free, renamed only on a clash.
                Worm rejected = CopyWorm(item.Worm); int[] spot = FreeArrivalCell(rejected.X, rejected.Y);
                rejected.X = rejected.PreviousX = spot[0]; rejected.Y = rejected.PreviousY = spot[1];
                UniqueArrivalName(rejected); Worms.Add(rejected);
            }
            WorldMigrationReceipt outgoing = RecordMigration(transferId, item.SourceWorldId, item.TargetWorldId, item.Worm.GlobalId, "out",
                command == "finish_migration" ? "finished" : "rejected", command == "finish_migration" ? "" : "destination_rejected", item.Worm.Id);
            // Restores a missing local avatar once the transfer is settled.
            EnsureAvatars(); ValidateMoney();
            return ReceiptPayload(outgoing);
        }

        /// <summary>
        /// Names are matched in lower case. Any command that returns normally has passed
        /// ValidateMoney and reports the tick and the live worm count.
        /// </summary>
        public Dictionary<string, object> Command(string name, Dictionary<string, object> args)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Укажите команду.");
            if (args == null) args = new Dictionary<string, object>();
            string normalized = name.ToLowerInvariant();
            if (normalized == "prepare_migration" || normalized == "receive_migrant" || normalized == "finish_migration" ||
                normalized == "reject_migration" || normalized == "migration_outbox") return MigrationCommand(normalized, args);
            // pause and resume only flip Running; speed reads milliseconds, falling back to speed,
            // within 50..5000.
            if (normalized == "pause") Running = false;
            else if (normalized == "resume") Running = true;
            else if (normalized == "reset") Reset();
            else if (normalized == "speed" || normalized == "set-speed") Speed = ReadInt(args, "milliseconds", ReadInt(args, "speed", Speed, 50, 5000), 50, 5000);
            else if (normalized == "tick" || normalized == "step")
            {
                // Steps 1..100 ticks even while paused, then restores the previous Running state.
                int count = ReadInt(args, "count", 1, 1, 100);
                bool wasRunning = Running; Running = true;
                try { for (int i = 0; i < count; i++) Tick(); }
                finally { Running = wasRunning; }
            }
            else if (normalized == "spawn")
            {
                Worm parent = Find(ReadInt(args, "parentId", ReadInt(args, "id", FirstId(), 0, int.MaxValue), 0, int.MaxValue));
                // Coordinates are optional but must be given together; the cell must be free and
                // within distance 2 of the parent.
                int? x = args.ContainsKey("x") ? (int?)ReadInt(args, "x", 0, 0, GridSize - 1) : null;
                int? y = args.ContainsKey("y") ? (int?)ReadInt(args, "y", 0, 0, GridSize - 1) : null;
                if (x.HasValue != y.HasValue) throw new ArgumentException("Укажите x и y вместе.");
                if (!Reproduce(parent, true, x, y)) throw new ArgumentException("Нужна соседняя взрослая совместимая пара без недавних родов, энергия и свободное место.");
            }
            else if (normalized == "feed")
            {
                Worm worm = Find(ReadInt(args, "id", FirstId(), 0, int.MaxValue));
                int amount = ReadInt(args, "amount", 10, 1, 1000);
                // Feeding creates food and energy from nothing, each capped (1000 food, 100
                // energy); food is not a conserved supply.
                worm.Food = Math.Min(1000, worm.Food + amount); worm.Energy = Math.Min(100, worm.Energy + amount);
                worm.Action = "feed"; Log("feed", worm.Name + " получил еду от смотрителя.", worm.Id);
            }
            else if (normalized == "action")
            {
                Worm worm = Find(ReadInt(args, "id", FirstId(), 0, int.MaxValue));
                string actionName = ReadString(args, "action").ToLowerInvariant();
                int action = Array.IndexOf(ActionNames, actionName);
                if (action < 0) throw new ArgumentException("Действия: gather, rest, move, trade, reproduce, build_house, build_garden, buy_token, sell_token.");
                worm.PreviousX = worm.X; worm.PreviousY = worm.Y;
                // A forced action still rechecks its own preconditions and trains Q with the
                // reward it actually earned.
                Learn(worm, action, Perform(worm, action, true));
            }
            else if (normalized == "move")
            {
                Worm worm = Find(ReadInt(args, "id", FirstId(), 0, int.MaxValue));
                int x = ReadInt(args, "x", worm.X, 0, GridSize - 1), y = ReadInt(args, "y", worm.Y, 0, GridSize - 1);
                // Only one orthogonal step onto a free cell; the move trains Q[2] with a fixed
                // 0.30.
                if (Math.Abs(worm.X - x) + Math.Abs(worm.Y - y) != 1) throw new ArgumentException("Перемещение возможно только в соседнюю клетку.");
                if (Occupied(x, y)) throw new ArgumentException("Клетка занята.");
                worm.PreviousX = worm.X; worm.PreviousY = worm.Y; worm.X = x; worm.Y = y; worm.Action = "move"; Learn(worm, 2, .30);
            }
            else if (normalized == "trade")
            {
                // Both ids are required, since the default 0 fails the minimum of 1.
                Worm seller = Find(ReadInt(args, "sellerId", 0, 1, int.MaxValue)), buyer = Find(ReadInt(args, "buyerId", 0, 1, int.MaxValue));
                int amount = ReadInt(args, "amount", 1, 1, 1000); int price = ReadInt(args, "price", 20, 1, 1000000);
                Trade(seller, buyer, amount, price);
            }
            else if (normalized == "say")
            {
                Worm worm = Find(ReadInt(args, "wormId", ReadInt(args, "id", FirstId(), 0, int.MaxValue), 0, int.MaxValue));
                // An explicit language must be one of the five codes; otherwise the worm's own
                // language is used.
                string language = args.ContainsKey("language") ? ReadLanguage(args) : worm.Language;
                AddMessage(worm.Name, language, ReadLimitedString(args, "text", 500, null), WorldId, false, null);
                worm.Action = "say";
            }
            else if (normalized == "build_house" || normalized == "build_garden" || normalized == "buy_token" || normalized == "sell_token")
            {
                Worm worm = Find(ReadInt(args, "wormId", ReadInt(args, "id", FirstId(), 0, int.MaxValue), 0, int.MaxValue));
                if (normalized == "build_house" || normalized == "build_garden") Build(worm, normalized == "build_garden");
                else
                {
                    int amount = ReadInt(args, "amount", 5, 1, 10000);
                    if (normalized == "buy_token") BuyTokens(worm, amount); else SellTokens(worm, amount);
                }
                // Manual building and token trades train the matching Q entry with a fixed reward
                // of 0.5.
                Learn(worm, Array.IndexOf(ActionNames, normalized), 0.5);
            }
            else if (normalized == "receive_message")
            {
                // Marks the message external, so Advance never echoes it back out.
                string transport = ReadLimitedString(args, "transport", 8, "lan");
                if (transport != "lan" && transport != "internet") throw new ArgumentException("Транспорт: lan или internet.");
                AddMessage(ReadLimitedString(args, "speaker", 64, "Сосед"), ReadLanguage(args),
                    ReadLimitedString(args, "text", 500, null), ReadLimitedString(args, "worldId", 128, "peer"), true, transport);
            }
            else if (normalized == "treat")
                Treat(Find(ReadInt(args, "wormId", ReadInt(args, "id", FirstId(), 0, int.MaxValue), 0, int.MaxValue)));
            else if (normalized == "treasury_spend")
                SpendTreasury(ReadLimitedString(args, "kind", 32, null), ReadInt(args, "amount", 200, 1, 10000));
            else if (normalized == "ministry_spend")
                SpendProject(ReadLimitedString(args, "kind", 32, null), ReadInt(args, "amount", 200, 1, 10000), true);
            else if (normalized == "take_control" || normalized == "release_control")
            {
                Worm worm = Find(ReadInt(args, "wormId", ReadInt(args, "id", FirstId(), 0, int.MaxValue), 0, int.MaxValue));
                // Only API-entitled worms can change hands, and Kesha's human control cannot be
                // taken.
                if (!worm.ApiEntitled || worm.Controller == "human") throw new ArgumentException("Для управления ИИ нужны унаследованные API-права; Kesha управляет человек.");
                worm.Controller = normalized == "take_control" ? "agent" : "autonomous";
                if (normalized == "take_control") worm.AgentName = ReadAgentName(args);
                worm.Action = normalized;
                Log("control", worm.Name + (normalized == "take_control" ? " передан ИИ-агенту." : " вернулся к самостоятельной жизни."), worm.Id);
            }
            else if (normalized == "agent_identity")
            {
                int apiId = 0;
                // Defaults to the Aital-named entitled worm if there is one, else the first
                // entitled worm, else 0, which Find rejects.
                foreach (Worm worm in Worms) if (worm.ApiEntitled && (apiId == 0 || worm.Name == "Aital")) apiId = worm.Id;
                Worm agent = Find(ReadInt(args, "wormId", ReadInt(args, "id", apiId, 0, int.MaxValue), 0, int.MaxValue));
                if (!agent.ApiEntitled || agent.Controller == "human") throw new ArgumentException("API-личность доступна только правомочному червячку ИИ.");
                string identity = ReadAgentName(args);
                // Writes and logs only when the label or controller actually changes.
                if (agent.AgentName != identity || agent.Controller != "agent") { agent.AgentName = identity; agent.Controller = "agent"; agent.Action = "agent_identity";
                    Log("control", agent.Name + ": источник ИИ обозначен как " + agent.AgentName + ".", agent.Id); }
            }
            else if (Society.Handles(normalized)) Society.Command(this, normalized, args);
            else throw new ArgumentException("Неизвестная команда.");
            // Runs after every mutating branch, so a command that broke conservation throws after
            // its change was made.
            ValidateMoney();
            return new Dictionary<string, object> { { "ok", true }, { "command", normalized }, { "tick", Ticks }, { "count", Worms.Count } };
        }

        /// <summary>
        /// Parses through the invariant string form, so any numeric JSON type works but 3.5 fails;
        /// the default value is range-checked too.
        /// </summary>
        private static int ReadInt(Dictionary<string, object> args, string key, int defaultValue, int minimum, int maximum)
        {
            object raw;
            int value = defaultValue;
            if (args.TryGetValue(key, out raw))
            {
                if (raw == null || raw is bool) throw new ArgumentException("Некорректный параметр " + key + ".");
                string text = Convert.ToString(raw, System.Globalization.CultureInfo.InvariantCulture);
                if (!int.TryParse(text, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out value))
                    throw new ArgumentException("Параметр " + key + " должен быть целым числом.");
            }
            if (value < minimum || value > maximum) throw new ArgumentException("Параметр " + key + " вне допустимого диапазона.");
            return value;
        }

        /// <summary>
        /// The value must be a real string of at most 64 characters.
        /// </summary>
        private static string ReadString(Dictionary<string, object> args, string key)
        {
            object raw;
            if (!args.TryGetValue(key, out raw) || !(raw is string)) throw new ArgumentException("Укажите параметр " + key + ".");
            string value = (string)raw;
            if (value.Length > 64) throw new ArgumentException("Слишком длинный параметр " + key + ".");
            return value;
        }

        /// <summary>
        /// A null fallback makes the key required. A non-string value becomes null and fails, blank
        /// text fails, control characters other than newline, carriage return and tab fail, and the
        /// length is checked before trimming.
        /// </summary>
        private static string ReadLimitedString(Dictionary<string, object> args, string key, int maximum, string fallback)
        {
            object raw;
            string value = fallback;
            if (args.TryGetValue(key, out raw)) value = raw as string;
            if (string.IsNullOrWhiteSpace(value) || value.Length > maximum) throw new ArgumentException("Некорректный параметр " + key + ".");
            foreach (char c in value) if (char.IsControl(c) && c != '\n' && c != '\r' && c != '\t') throw new ArgumentException("Недопустимый символ в параметре " + key + ".");
            return value.Trim();
        }

        private static string ReadLanguage(Dictionary<string, object> args)
        {
            string language = ReadLimitedString(args, "language", 8, "ru").ToLowerInvariant();
            if (Array.IndexOf(Languages, language) < 0) throw new ArgumentException("Языки: ru, en, es, sah, zh.");
            return language;
        }

        /// <summary>
        /// A few recognised names, matched without case, map to their canonical spelling; anything
        /// else becomes AI.
        /// </summary>
        private static string ReadAgentName(Dictionary<string, object> args)
        {
            string name = ReadLimitedString(args, "agentName", 64, "AI").ToLowerInvariant();
            if (name == "claude" || name == "claude code") return "Claude";
            if (name == "codex" || name == "openai codex") return "Codex";
            if (name == "chatgpt") return "ChatGPT";
            if (name == "gemini") return "Gemini";
            return "AI";
        }

        /// <summary>
        /// Reads only learnedActions and q from at most the first 200 entries. Worms with fewer
        /// than 20 learned actions are skipped, and q must hold 5 or 9 finite values within [−5,
        /// 5]. Money, tokens and ownership never change.
        /// </summary>
        public Dictionary<string, object> LearnFromPeer(Dictionary<string, object> snapshot)
        {
            if (snapshot == null) throw new ArgumentException("Нет памяти соседнего мира.");
            object rawWorms;
            System.Collections.IEnumerable worms;
            if (!snapshot.TryGetValue("worms", out rawWorms) || rawWorms is string || (worms = rawWorms as System.Collections.IEnumerable) == null)
                throw new ArgumentException("Память должна содержать список worms.");
            string peerWorldId = ReadLimitedString(snapshot, "worldId", 128, "peer");
            double[] sum = new double[ActionNames.Length]; int[] contributors = new int[ActionNames.Length];
            int samples = 0, inspected = 0;
            foreach (object raw in worms)
            {
                if (++inspected > 200) break;
                var worm = raw as Dictionary<string, object>; object experienceValue, memory;
                if (worm == null || !worm.TryGetValue("learnedActions", out experienceValue) || experienceValue == null) continue;
                long experience;
                if (!long.TryParse(Convert.ToString(experienceValue, System.Globalization.CultureInfo.InvariantCulture),
                    System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out experience)
                    || experience < 20 || !worm.TryGetValue("q", out memory) || memory is string) continue; System.Collections.IEnumerable values;
                if ((values = memory as System.Collections.IEnumerable) == null) continue; double[] q = new double[ActionNames.Length];
                int count = 0; bool valid = true;
                foreach (object value in values)
                {
                    double number; if (count >= ActionNames.Length || value == null || value is bool || !double.TryParse(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out number) || double.IsNaN(number) || double.IsInfinity(number) || number < -5 || number > 5){valid=false;break;}
                    q[count++] = number;
                }
                // A five-value array contributes only to the first five per-index averages.
                if (!valid || (count != 5 && count != ActionNames.Length)) continue;
                for (int i = 0; i < count; i++) { sum[i] += q[i]; contributors[i]++; }
                samples++;
            }
            // Every local worm moves 2.5% toward each averaged value: Q 0.45 with a peer average
            // of 0.85 becomes 0.46. The step stays between two values in [−5, 5], so Q stays in
            // range. Nothing is counted when no sample qualified.
            if (samples > 0)
            { for (int i=0;i<ActionNames.Length;i++) if(contributors[i]>0) sum[i]/=contributors[i]; foreach (Worm worm in Worms) { for(int i=0;i<ActionNames.Length;i++) if(contributors[i]>0) worm.Q[i]+=0.025*(sum[i]-worm.Q[i]); worm.LearnedActions++; } PeerObservations++; LastPeerWorldId = peerWorldId; Log("memory","Изучен опыт соседнего мира: " + samples + " червячков.",0); }
            ValidateMoney();
            return new Dictionary<string, object> { { "ok", true }, { "samples", samples }, { "peerObservations", PeerObservations }, { "sourceWorldId", peerWorldId } };
        }

        /// <summary>
        /// Builds plain dictionaries and copies the arrays, so callers cannot change world state
        /// through the result. EnsureGlobalMetadata may still normalize fields first.
        /// </summary>
        public Dictionary<string, object> GetSnapshot()
        {
            EnsureGlobalMetadata();
            long wormBalances = 0, learned = 0; int generation = 0, houses = 0, gardens = 0; long heldTokens = 0;
            var worms = new List<Dictionary<string, object>>();
            foreach (Worm w in Worms)
            {
                wormBalances += w.Balance; learned += w.LearnedActions; houses += w.House; gardens += w.Garden; heldTokens += w.Tokens;
                generation = Math.Max(generation, w.Generation);
                var item = new Dictionary<string, object>();
                item["id"]=w.Id; item["name"]=w.Name; item["language"]=w.Language; item["gender"]=w.Gender; item["rainbow"]=w.Rainbow; item["partnerPreference"]=w.PartnerPreference;
                item["favoriteActivity"]=w.FavoriteActivity; item["role"]=w.Role; item["stress"]=Math.Round(w.Stress,2);
                item["defenseTokens"]=w.DefenseTokens;
                item["controller"]=w.Controller; item["controlledBy"]=w.Controller; item["apiEntitled"]=w.ApiEntitled; item["apiLineageRootId"]=w.ApiLineageRootId; item["agentName"]=w.AgentName;
                item["globalId"]=w.GlobalId; item["originWorldId"]=w.OriginWorldId; item["parentGlobalId"]=w.ParentGlobalId;
                item["secondParentGlobalId"]=w.SecondParentGlobalId; item["globalLineageRoot"]=w.GlobalLineageRoot;
                item["migrationCount"]=w.MigrationCount;
                item["familyPreference"]=w.PartnerPreference == "none" ? "single" : "open";
                item["x"]=w.X; item["y"]=w.Y; item["previousX"]=w.PreviousX; item["previousY"]=w.PreviousY;
                item["age"]=w.Age; item["energy"]=Math.Round(w.Energy,2); item["balance"]=w.Balance; item["food"]=w.Food;
                item["house"]=w.House; item["garden"]=w.Garden; item["tokens"]=w.Tokens; item["homeX"]=w.HomeX; item["homeY"]=w.HomeY; item["gardenX"]=w.GardenX; item["gardenY"]=w.GardenY;
                item["health"]=Math.Round(w.Health,2); item["taxesPaid"]=w.TaxesPaid; item["taxRemainder"]=w.TaxRemainder;
                // The same 20-day threshold that ProcessAging uses.
                item["isElderly"]=DateTime.UtcNow.Ticks-w.BornUtcTicks>=17280000000000L;
                item["lastPensionUtcTicks"]=w.LastPensionUtcTicks; item["lastHealthUtcTicks"]=w.LastHealthUtcTicks;
                item["generation"]=w.Generation; item["parentId"]=w.ParentId; item["secondParentId"]=w.SecondParentId; item["bornUtcTicks"]=w.BornUtcTicks;
                item["ageDays"]=Math.Max(0d,(DateTime.UtcNow.Ticks-w.BornUtcTicks)/(double)TimeSpan.TicksPerDay); item["lifespanDays"]=w.LifespanDays;
                item["lastBirthTick"]=w.LastBirthTick; item["hue"]=w.Hue; item["action"]=w.Action; item["q"]=(double[])w.Q.Clone(); item["learnedActions"]=w.LearnedActions;
                worms.Add(item);
            }
            int[][] foods = new int[GridSize][];
            for (int y=0;y<GridSize;y++) foods[y]=(int[])Foods[y].Clone();
            var events = new List<WorldEvent>();
            foreach (WorldEvent e in Events)
                events.Add(new WorldEvent{ Tick=e.Tick, Kind=e.Kind, Text=e.Text, WormId=e.WormId});
            var messages = new List<Dictionary<string, object>>();
            foreach (ChatMessage message in Messages)
                messages.Add(new Dictionary<string, object>{{"id",message.Id},{"tick",message.Tick},{"speaker",message.Speaker},
                    {"language",message.Language},{"text",message.Text},{"worldId",message.WorldId},{"external",message.External},{"transport",message.Transport}});
            var snapshot = new Dictionary<string, object>();
            snapshot["version"]=Version; snapshot["gridSize"]=GridSize; snapshot["worldId"]=WorldId; snapshot["count"]=Worms.Count; snapshot["ticks"]=Ticks; snapshot["running"]=Running;
            snapshot["speed"]=Speed; snapshot["maxWorms"]=MaxWorms; snapshot["bank"]=Bank; snapshot["wormBalances"]=wormBalances;
            // Escrowed amounts from pending transfers are listed separately and included in total.
            long escrowMoney = 0, escrowTokens = 0, escrowDefense = 0; var migrations = new List<Dictionary<string, object>>();
            foreach (WorldMigrationOutbox item in MigrationOutbox)
            {
                escrowMoney += item.Worm.Balance; escrowTokens += item.Worm.Tokens; escrowDefense += item.Worm.DefenseTokens;
                migrations.Add(new Dictionary<string, object> { { "transferId", item.TransferId }, { "globalId", item.Worm.GlobalId },
                    { "name", item.Worm.Name }, { "wormId", item.Worm.Id }, { "sourceWorldId", item.SourceWorldId },
                    { "targetWorldId", item.TargetWorldId }, { "transport", item.Transport }, { "status", "prepared" },
                    { "preparedUtcTicks", item.PreparedUtcTicks.ToString(System.Globalization.CultureInfo.InvariantCulture) } });
            }
            // Adds up every holder; this equals CurrencySupply whenever ValidateMoney has passed.
            snapshot["total"]=Bank+ExchangeCash+PensionFund+MinistryBalance+Society.TotalMoney()+wormBalances+escrowMoney;
            snapshot["migrationProtocol"] = "worm-migration-v1"; snapshot["migrations"] = migrations; snapshot["pendingMigrations"] = MigrationOutbox.Count;
            snapshot["reservedPopulationSlots"] = UsedPopulationSlots(); snapshot["migrationReceiptCount"] = MigrationReceipts.Count;
            snapshot["migrationsSent"] = MigrationsSent; snapshot["migrationsReceived"] = MigrationsReceived;
            snapshot["escrowMoney"] = escrowMoney; snapshot["escrowTokens"] = escrowTokens; snapshot["escrowDefenseTokens"] = escrowDefense;
            // publicFund is the same value as pensionFund under a second key.
            snapshot["pensionFund"]=PensionFund; snapshot["publicFund"]=PensionFund; snapshot["totalTax"]=TaxCollected; snapshot["taxCollected"]=TaxCollected;
            snapshot["taxRate"]=0.25; snapshot["pensionsPaid"]=PensionsPaid; snapshot["pensionPerDay"]=50; snapshot["medicalTreatments"]=MedicalTreatments;
            snapshot["pensionReserve"]=PensionReserve(); snapshot["developmentLevel"]=DevelopmentLevel; snapshot["decorationLevel"]=DecorationLevel;
            snapshot["publicSpending"]=PublicSpending; snapshot["tokenSupportSpent"]=TokenSupportSpent;
            var projects=new List<Dictionary<string,object>>(); foreach(PublicProject project in PublicProjects) projects.Add(new Dictionary<string,object>{{"x",project.X},{"y",project.Y},{"kind",project.Kind}});
            snapshot["publicProjects"]=projects;
            snapshot["ministryBalance"]=MinistryBalance; snapshot["ministryPaid"]=MinistryPaid; snapshot["ministryDue"]=MinistryDue;
            snapshot["ministryDailyBudget"]=MinistryDailyBudget; snapshot["ministrySpending"]=MinistrySpending; snapshot["ministryLastPaymentUtcTicks"]=MinistryLastPaymentUtcTicks;
            snapshot["ministry"] = new Dictionary<string,object> { {"name","Министерство развития мира"},{"balance",MinistryBalance},{"dailyBudget",MinistryDailyBudget},{"due",MinistryDue},{"role","development, api, invited peers"} };
            snapshot["exchangeCash"]=ExchangeCash; snapshot["tokenReserve"]=TokenReserve;
            snapshot["tokenSupply"]=TokenSupply; snapshot["tokenPrice"]=TokenPrice; snapshot["tokenSymbol"]="Ө"; snapshot["heldTokens"]=heldTokens; snapshot["houses"]=houses; snapshot["gardens"]=gardens;
            snapshot["priceHistory"]=PriceHistory.ToArray(); snapshot["actionNames"]=(string[])ActionNames.Clone(); snapshot["currency"]="харчы";
            snapshot["births"]=Births; snapshot["trades"]=Trades; snapshot["litters"]=Litters; snapshot["deaths"]=Deaths; snapshot["generation"]=generation; snapshot["learnedActions"]=learned;
            snapshot["worms"]=worms; snapshot["foods"]=foods; snapshot["events"]=events; snapshot["messages"]=messages; snapshot["chatMode"]="template";
            snapshot["peerObservations"]=PeerObservations; snapshot["lastPeerWorldId"]=LastPeerWorldId;
            // Society entries are merged last and overwrite any key with the same name.
            foreach (KeyValuePair<string,object> social in Society.GetSnapshot(this)) snapshot[social.Key]=social.Value;
            return snapshot;
        }

        /// <summary>
        /// Validates before serializing, so an inconsistent world throws instead of being written;
        /// output is capped at 8 MiB.
        /// </summary>
        public string ExportJson()
        {
            Validate();
            var serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = 8 * 1024 * 1024;
            return serializer.Serialize(this);
        }

        /// <summary>
        /// Rejects empty or oversized text, deserializes, then parses again as a raw dictionary
        /// only to see which keys were present.
        /// </summary>
        public static World FromJson(string json)
        {
            if (string.IsNullOrEmpty(json) || json.Length > 8 * 1024 * 1024) throw new ArgumentException("Некорректное сохранение мира.");
            var serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = 8 * 1024 * 1024;
            World world = serializer.Deserialize<World>(json);
            if (world == null) throw new ArgumentException("Некорректное сохранение мира.");
            var raw = serializer.Deserialize<Dictionary<string, object>>(json);
            // Without a Society key, the default Society's KomuskelCash is taken out of Bank so
            // the total still equals the supply, and blank roles become worker.
            if (!raw.ContainsKey("Society") && !raw.ContainsKey("society"))
            {
                if (world.Bank < world.Society.KomuskelCash) throw new ArgumentException("Не хватает банковского резерва для обновления мира.");
                world.Bank -= world.Society.KomuskelCash;
                foreach (Worm worm in world.Worms) if (string.IsNullOrEmpty(worm.Role)) worm.Role = "worker";
            }
            world.Validate();
            return world;
        }

        /// <summary>
        /// Normalizes identity fields, then checks structure: ranges, unique ids and cells, unique
        /// global ids across live and escrowed worms, at most one Aital and one Kesha, unique
        /// transfer keys per direction, log sizes, and the public finance identities. Conservation
        /// is checked last.
        /// </summary>
        public void Validate()
        {
            EnsureGlobalMetadata();
            if (Society == null) throw new InvalidOperationException("Нет состояния институтов мира.");
            if (Version != 1) throw new InvalidOperationException("Неподдерживаемая версия мира.");
            if (string.IsNullOrEmpty(WorldId) || WorldId.Length > 128 || NextMessageId < 1 || PeerObservations < 0 || LastPeerWorldId == null || LastPeerWorldId.Length > 128) throw new InvalidOperationException("Некорректная идентификация мира.");
            // At most 200 worms and escrowed migrants together, and MaxWorms itself is limited to
            // 1..200.
            if (Worms == null || UsedPopulationSlots() > 200 || MaxWorms < UsedPopulationSlots() || MaxWorms > 200 || MaxWorms < 1) throw new InvalidOperationException("Некорректная популяция.");
            if (Speed < 50 || Speed > 5000 || Ticks < 0 || Births < 0 || Litters < 0 || Deaths < 0 || Trades < 0 || NextId < 1) throw new InvalidOperationException("Некорректные параметры мира.");
            if (Foods == null || Foods.Length != GridSize) throw new InvalidOperationException("Некорректная карта еды.");
            for (int y=0;y<GridSize;y++)
            {
                if (Foods[y] == null || Foods[y].Length != GridSize) throw new InvalidOperationException("Некорректная карта еды.");
                for (int x=0;x<GridSize;x++) if (Foods[y][x]<0 || Foods[y][x]>16) throw new InvalidOperationException("Некорректные ресурсы.");
            }
            var ids = new HashSet<int>(); var cells = new HashSet<int>(); var globalIds = new HashSet<string>(StringComparer.Ordinal);
            int aitalCount=0, keshaCount=0;
            foreach (Worm w in Worms)
            {
                // Each cell is keyed as y × 25 + x, so two worms on one cell fail here.
                if (w == null || w.Id <= 0 || w.Id >= NextId || !ids.Add(w.Id) || !Inside(w.X,w.Y) ||
                    !Inside(w.PreviousX,w.PreviousY) || !Inside(w.HomeX,w.HomeY) || !Inside(w.GardenX,w.GardenY) || !cells.Add(w.Y*GridSize+w.X))
                    throw new InvalidOperationException("Некорректные координаты или id червячка.");
                if (!GlobalMetadataValid(w) || !globalIds.Add(w.GlobalId)) throw new InvalidOperationException("Некорректная глобальная личность червячка.");
                if (w.Name == null || w.Name.Length>64 || Array.IndexOf(Languages,w.Language)<0 ||
                    w.Action==null || w.Action.Length>64 || (w.Gender!="female" && w.Gender!="male" && w.Gender!="nonbinary") ||
                    (w.PartnerPreference!="female" && w.PartnerPreference!="male" && w.PartnerPreference!="any" && w.PartnerPreference!="none") ||
                    Array.IndexOf(ActionNames,w.FavoriteActivity)<0 || w.SecondParentId<0 || w.LastBirthTick<-180 || w.LastBirthTick>Ticks ||
                    (w.Role!="worker" && w.Role!="psychologist") || double.IsNaN(w.Stress) || double.IsInfinity(w.Stress) ||
                    (w.Controller!="autonomous" && w.Controller!="agent" && w.Controller!="human") ||
                    (w.AgentName!="" && w.AgentName!="AI" && w.AgentName!="Claude" && w.AgentName!="Codex" && w.AgentName!="ChatGPT" && w.AgentName!="Gemini") ||
                    (w.ApiEntitled ? (w.ApiLineageRootId<1 || w.ApiLineageRootId>=NextId) : w.ApiLineageRootId!=0) ||
                    w.Stress<0 || w.Stress>100 || w.DefenseTokens<0 || w.DefenseTokens>TokenSupply ||
                    w.BornUtcTicks < 1 || w.BornUtcTicks > DateTime.UtcNow.AddMinutes(1).Ticks || w.LifespanDays != 30 ||
                    double.IsNaN(w.Health) || double.IsInfinity(w.Health) || w.Health < 0 || w.Health > 100 ||
                    w.TaxRemainder < 0 || w.TaxRemainder > 3 || w.TaxesPaid < 0 ||
                    w.LastPensionUtcTicks < 0 || w.LastPensionUtcTicks > DateTime.UtcNow.AddMinutes(1).Ticks ||
                    w.LastHealthUtcTicks < 0 || w.LastHealthUtcTicks > DateTime.UtcNow.AddMinutes(1).Ticks ||
                    w.Age<0 || w.Food<0 || w.Food>1000 || w.Generation<0 || w.ParentId<0 || w.LearnedActions<0 ||
                    double.IsNaN(w.Energy) || double.IsInfinity(w.Energy) || w.Energy<5 || w.Energy>100 || w.House<0 || w.House>3 || w.Garden<0 || w.Garden>3 ||
                    double.IsNaN(w.Hue) || double.IsInfinity(w.Hue) || w.Hue<0 || w.Hue>=1 || w.Q==null || w.Q.Length!=ActionNames.Length)
                    throw new InvalidOperationException("Некорректные свойства червячка.");
                if (w.Name=="Aital") aitalCount++;
                if (w.Name=="Kesha") keshaCount++;
                foreach (double value in w.Q) if (double.IsNaN(value) || double.IsInfinity(value) || value<-5 || value>5) throw new InvalidOperationException("Некорректная политика обучения.");
            }
            // Duplicate local avatars are invalid, which is why arrivals are renamed.
            if (aitalCount>1 || keshaCount>1) throw new InvalidOperationException("Дублирование имени местного аватара.");
            if (MigrationOutbox.Count + MigrationReceipts.Count > MaxMigrationRecords || MigrationsSent < 0 || MigrationsReceived < 0)
                throw new InvalidOperationException("Некорректный журнал переселений.");
            var migrationKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (WorldMigrationOutbox item in MigrationOutbox)
            {
                // Escrowed worms share the id and global-id sets with residents, so a returning
                // traveller cannot collide with a live worm.
                if (item == null || !SameWorld(item.SourceWorldId, WorldId) || SameWorld(item.TargetWorldId, WorldId) ||
                    item.PreparedUtcTicks < 1 || item.PreparedUtcTicks > DateTime.UtcNow.AddMinutes(1).Ticks || item.SourceTicks < 0 || item.SourceTicks > Ticks ||
                    item.RemainingBirthCooldown < 0 || item.RemainingBirthCooldown > 180 || (item.Transport != "internet" && item.Transport != "lan") ||
                    item.Worm == null || !globalIds.Add(item.Worm.GlobalId) || !migrationKeys.Add("out:" + item.TransferId) ||
                    item.Worm.Id >= NextId || !ids.Add(item.Worm.Id)) throw new InvalidOperationException("Некорректное сохранённое отправление.");
                GuidValue(item.TransferId, "transferId"); GuidValue(item.TargetWorldId, "targetWorldId"); ValidateMigrant(item.Worm);
            }
            foreach (WorldMigrationReceipt receipt in MigrationReceipts)
            {
                // The key is direction:transferId, so one transfer may appear once as in and once
                // as out.
                if (receipt == null || (receipt.Direction != "in" && receipt.Direction != "out") ||
                    (receipt.Status != "accepted" && receipt.Status != "rejected" && receipt.Status != "finished") ||
                    receipt.GlobalId == null || receipt.GlobalId.Length > 64 || receipt.Reason == null || receipt.Reason.Length > 128 ||
                    receipt.LocalWormId < 0 || receipt.RecordedUtcTicks < 1 ||
                    receipt.RecordedUtcTicks > DateTime.UtcNow.AddMinutes(1).Ticks ||
                    !migrationKeys.Add(receipt.Direction + ":" + receipt.TransferId)) throw new InvalidOperationException("Некорректное подтверждение переселения.");
                GuidValue(receipt.TransferId, "transferId"); GuidValue(receipt.SourceWorldId, "sourceWorldId"); GuidValue(receipt.TargetWorldId, "targetWorldId");
            }
            if (Events == null || Events.Count>80) throw new InvalidOperationException("Некорректный журнал мира.");
            foreach (WorldEvent e in Events) if (e == null || e.Tick<0 || e.Kind == null || e.Kind.Length>64 || e.Text==null || e.Text.Length>512) throw new InvalidOperationException("Некорректное событие.");
            if (Messages == null || Messages.Count>80) throw new InvalidOperationException("Некорректный чат.");
            foreach (ChatMessage message in Messages)
            {
                // A blank transport is filled in before checking: lan for external messages, local
                // otherwise.
                if (message != null && string.IsNullOrEmpty(message.Transport)) message.Transport = message.External ? "lan" : "local";
                if (message == null || message.Id < 1 || message.Id >= NextMessageId || message.Tick < 0 ||
                    message.Speaker == null || message.Speaker.Length > 64 || Array.IndexOf(Languages, message.Language) < 0 ||
                    message.Text == null || message.Text.Length > 500 || message.WorldId == null || message.WorldId.Length > 128 ||
                    (message.External ? (message.Transport != "lan" && message.Transport != "internet") : message.Transport != "local"))
                    throw new InvalidOperationException("Некорректное сообщение.");
            }
            if (PriceHistory == null || PriceHistory.Count>80 || PriceHistory.Count<1) throw new InvalidOperationException("Некорректная история курса.");
            foreach (double price in PriceHistory) if (double.IsNaN(price) || double.IsInfinity(price) || price<=0) throw new InvalidOperationException("Некорректный курс.");
            // Each map project must match one level, so their count equals DevelopmentLevel +
            // DecorationLevel.
            if (TaxCollected < 0 || PensionsPaid < 0 || MedicalTreatments < 0 || PublicSpending < 0 || TokenSupportSpent < 0 || TokenSupportSpent > PublicSpending ||
                DevelopmentLevel < 0 || DevelopmentLevel > 32 || DecorationLevel < 0 || DecorationLevel > 64 ||
                PublicProjects == null || PublicProjects.Count > 64 || PublicProjects.Count != DevelopmentLevel + DecorationLevel)
                throw new InvalidOperationException("Некорректные общественные финансы.");
            // The ministry balance must equal paid minus spent, and the unpaid amount must be
            // whole days.
            if (MinistryPaid < 0 || MinistryDue < 0 || MinistryDue % MinistryDailyBudget != 0 || MinistrySpending < 0 || MinistrySpending > MinistryPaid ||
                MinistryBalance != MinistryPaid - MinistrySpending || MinistryLastPaymentUtcTicks < 1 || MinistryLastPaymentUtcTicks > DateTime.UtcNow.AddMinutes(1).Ticks)
                throw new InvalidOperationException("Некорректные финансы министерства.");
            foreach (PublicProject project in PublicProjects)
                if (project == null || !Inside(project.X, project.Y) || (project.Kind != "territory" && project.Kind != "decoration")) throw new InvalidOperationException("Некорректный общественный проект.");
            ValidateMoney();
        }

        /// <summary>
        /// Sums the bank, the exchange, the pension fund, the ministry, the society, every worm and
        /// every escrowed migrant with overflow checks, then demands exactly 10^9 currency, 10^6
        /// exchange tokens and 10^6 defense tokens.
        /// </summary>
        private void ValidateMoney()
        {
            if (Bank < 0 || Bank>CurrencySupply) throw new InvalidOperationException("Нарушен баланс банка.");
            if (PensionFund < 0 || PensionFund>CurrencySupply) throw new InvalidOperationException("Нарушен баланс общей сумки.");
            if (MinistryBalance < 0 || MinistryBalance > CurrencySupply) throw new InvalidOperationException("Нарушен баланс министерства.");
            if (ExchangeCash<1 || ExchangeCash>CurrencySupply || TokenReserve<1 || TokenReserve>TokenSupply) throw new InvalidOperationException("Некорректный резерв обменника.");
            long total=Bank+ExchangeCash+PensionFund+MinistryBalance+Society.TotalMoney(), tokens=TokenReserve, defense=Society.TotalTokenReserve();
            foreach (Worm worm in Worms)
            {
                if (worm.Balance<0 || worm.Balance>CurrencySupply) throw new InvalidOperationException("Нарушен баланс червячка.");
                total = checked(total + worm.Balance);
                if (worm.Tokens < 0 || worm.Tokens > TokenSupply) throw new InvalidOperationException("Некорректный баланс Ө.");
                tokens = checked(tokens + worm.Tokens);
                defense = checked(defense + worm.DefenseTokens);
            }
            foreach (WorldMigrationOutbox item in MigrationOutbox)
            {
                if (item.Worm.Balance<0 || item.Worm.Balance>CurrencySupply || item.Worm.Tokens<0 || item.Worm.Tokens>TokenSupply ||
                    item.Worm.DefenseTokens<0 || item.Worm.DefenseTokens>TokenSupply) throw new InvalidOperationException("Некорректный эскроу переселения.");
                total = checked(total + item.Worm.Balance);
                tokens = checked(tokens + item.Worm.Tokens);
                defense = checked(defense + item.Worm.DefenseTokens);
            }
            if (total != CurrencySupply) throw new InvalidOperationException("Денежная масса должна равняться одному миллиарду харчы.");
            if (tokens != TokenSupply) throw new InvalidOperationException("Общее количество Ө должно равняться одному миллиону.");
            if (defense != TokenSupply) throw new InvalidOperationException("Общее количество Көмүскэл должно равняться одному миллиону.");
            Society.Validate(this);
        }

        /// <summary>
        /// Exercises transfers of worms 1, 3 and 4 (autonomous, agent and human) through prepare,
        /// save and reload, a refused receiptless rejection, receive, replay and a double finish;
        /// worm 3 also makes a second hop. Then it checks a capacity rejection with rollback while
        /// the bank is empty, a bank shortage, and upgrading a save without identity fields. It
        /// throws on the first failed expectation.
        /// </summary>
        public static string MigrationSelfTest()
        {
            foreach (int selectedId in new[] { 1, 3, 4 })
            {
                var source = new World(); var target = new World();
                source.BindWorldIdentity(Guid.NewGuid().ToString("D")); target.BindWorldIdentity(Guid.NewGuid().ToString("D"));
                source.Command("buy_token", new Dictionary<string, object> { { "wormId", selectedId }, { "amount", 10 } });
                source.Command("buy_komuskel", new Dictionary<string, object> { { "wormId", selectedId }, { "amount", 10 } });
                Worm migrant = source.Find(selectedId);
                migrant.BornUtcTicks = DateTime.UtcNow.AddDays(-7).Ticks; migrant.Stress = 42; migrant.Health = 91;
                migrant.Q[0] = 1.125;
                Worm original = CopyWorm(migrant);
                long sourceMoney = source.Bank;
                string id = Guid.NewGuid().ToString("D");
                Dictionary<string, object> prepared = source.Command("prepare_migration", new Dictionary<string, object>
                { { "wormId", selectedId }, { "targetWorldId", target.WorldId }, { "transferId", id }, { "transport", "internet" } });
                var payload = (Dictionary<string, object>)prepared["payload"];
                // After prepare the bank is unchanged, three worms remain, one transfer is
                // pending, and the passport dates are strings.
                if (source.Bank != sourceMoney || source.Worms.Count != 3 || source.MigrationOutbox.Count != 1 ||
                    !(((Dictionary<string, object>)payload["worm"])["BornUtcTicks"] is string))
                    throw new Exception("Переселение должно сохранять имущество в эскроу и точный UTC паспорт.");
                source.Validate();
                source = FromJson(source.ExportJson());
                if (((List<Dictionary<string, object>>)source.Command("migration_outbox", null)["migrations"]).Count != 1)
                    throw new Exception("Сохранённая очередь должна поддерживать повторную доставку.");
                bool timeoutRejected = false;
                // Rejecting without a destination receipt must throw and leave the escrow in
                // place.
                try { source.Command("reject_migration", new Dictionary<string, object> { { "transferId", id } }); }
                catch (ArgumentException) { timeoutRejected = true; }
                if (!timeoutRejected || source.MigrationOutbox.Count != 1) throw new Exception("По таймауту нельзя возвращать путешественника.");
                Dictionary<string, object> acceptedResult = target.Command("receive_migrant", payload);
                if ((string)acceptedResult["status"] != "accepted") throw new Exception("Принимающий мир должен принять допустимого червячка.");
                target.Validate();
                target = FromJson(target.ExportJson());
                Worm received = target.ByGlobalId(original.GlobalId);
                if (received == null || received.Id == original.Id || received.Controller != original.Controller ||
                    received.Balance != original.Balance || received.Tokens != original.Tokens || received.DefenseTokens != original.DefenseTokens ||
                    received.BornUtcTicks != original.BornUtcTicks || received.Q[0] != original.Q[0] || received.Health != original.Health ||
                    received.Stress != original.Stress || received.GlobalLineageRoot != original.GlobalLineageRoot || received.OriginWorldId != original.OriginWorldId)
                    throw new Exception("Переселение должно сохранять личность, контроль, возраст, память и имущество.");
                if (original.Name == "Aital" && (received.Name == "Aital" || !received.ApiEntitled || received.ApiLineageRootId != received.Id))
                    throw new Exception("Гостевой Aital должен получить уникальное имя и местный корень API при сохранении глобального.");
                if (original.Name == "Kesha" && (received.Name == "Kesha" || target.Find(4).Name != "Kesha"))
                    throw new Exception("Гостевой Kesha не должен заменять местного.");
                long targetMoney = target.Bank;
                // Replaying the same payload keeps five worms (four residents plus the arrival)
                // and the same bank.
                Dictionary<string, object> replay = target.Command("receive_migrant", payload);
                if ((string)replay["status"] != "accepted" || target.Worms.Count != 5 || target.Bank != targetMoney)
                    throw new Exception("Повторная доставка не должна дублировать червячка или деньги.");
                source.Command("finish_migration", new Dictionary<string, object> { { "transferId", id }, { "receipt", acceptedResult } });
                long sent = source.Bank;
                // The second finish must return the stored receipt without releasing the escrow
                // again.
                source.Command("finish_migration", new Dictionary<string, object> { { "transferId", id }, { "receipt", acceptedResult } });
                source.Validate(); target.Validate();
                if (source.MigrationOutbox.Count != 0 || source.Bank != sent || sent != sourceMoney + original.Balance || source.ByGlobalId(original.GlobalId) != null)
                    throw new Exception("Подтверждение отправки должно единожды освобождать эскроу.");
                if (selectedId == 3)
                {
                    var second = new World();
                    string id2 = Guid.NewGuid().ToString("D");
                    var prepared2 = target.Command("prepare_migration", new Dictionary<string, object> { { "wormId", received.Id }, { "targetWorldId", second.WorldId }, { "transferId", id2 } });
                    Dictionary<string, object> received2 = second.Command("receive_migrant", (Dictionary<string, object>)prepared2["payload"]);
                    target.Command("finish_migration", new Dictionary<string, object> { { "transferId", id2 }, { "receipt", received2 } });
                    Worm secondTraveler = second.ByGlobalId(original.GlobalId);
                    if (secondTraveler == null || !secondTraveler.ApiEntitled || secondTraveler.GlobalLineageRoot != original.GlobalLineageRoot || secondTraveler.MigrationCount != 2)
                        throw new Exception("Повторное переселение должно сохранять глобальную API-родословную.");
                    second.Validate(); target.Validate();
                }
            }
            var capacitySource = new World(); var capacityTarget = new World();
            // The target already holds four worms under a cap of four, so the arrival is refused
            // with population_full.
            capacityTarget.MaxWorms = 4; capacitySource.MaxWorms = 5;
            string capacityId = Guid.NewGuid().ToString("D");
            Worm residentBefore = CopyWorm(capacitySource.Find(3));
            var fullPrepared = (Dictionary<string, object>)capacitySource.Command("prepare_migration", new Dictionary<string, object> { { "wormId", 3 }, { "targetWorldId", capacityTarget.WorldId }, { "transferId", capacityId } })["payload"];
            // The spawn fills the source's last free slot while the traveller is away; the
            // reserved slot still lets it return.
            capacitySource.Command("spawn", new Dictionary<string, object> { { "parentId", 1 }, { "x", 11 }, { "y", 12 } });
            // Moving the whole bank to worm 1 as revenue keeps the supply but leaves the bank at
            // 0, showing that a return needs no bank money.
            long backBank = capacitySource.Bank; capacitySource.Bank = 0; capacitySource.CreditRevenue(capacitySource.Find(1), backBank);
            Dictionary<string, object> fullResult = capacityTarget.Command("receive_migrant", fullPrepared);
            if ((string)fullResult["status"] != "rejected" || (string)fullResult["reason"] != "population_full") throw new Exception("Полный мир должен сохранять отказ.");
            capacityTarget = FromJson(capacityTarget.ExportJson());
            if ((string)capacityTarget.Command("receive_migrant", fullPrepared)["status"] != "rejected") throw new Exception("Отказ должен переживать перезапуск.");
            capacitySource.Command("reject_migration", new Dictionary<string, object> { { "transferId", capacityId }, { "receipt", fullResult } });
            capacitySource.Validate(); capacityTarget.Validate();
            Worm resident = capacitySource.ByGlobalId(residentBefore.GlobalId);
            if (resident == null || resident.Balance != residentBefore.Balance || capacitySource.Bank != 0 || capacitySource.Worms.Count != 5 ||
                (resident.X == 11 && resident.Y == 12)) throw new Exception("Зарезервированное место и имущество должны позволять безопасный возврат без средств банка.");

            var creditSource = new World(); var creditTarget = new World();
            // With the bank drained, any arrival carrying money must be refused with
            // bank_insufficient.
            long takenBank = creditSource.Bank; creditSource.Bank = 0; creditSource.CreditRevenue(creditSource.Find(1), takenBank);
            Dictionary<string, object> creditPayload = (Dictionary<string, object>)creditTarget.Command("prepare_migration", new Dictionary<string, object> { { "wormId", 1 }, { "targetWorldId", creditSource.WorldId }, { "transferId", Guid.NewGuid().ToString("D") } })["payload"];
            Dictionary<string, object> creditResult = creditSource.Command("receive_migrant", creditPayload);
            if ((string)creditResult["reason"] != "bank_insufficient" || creditSource.Worms.Count != 4) throw new Exception("Банк не может создавать средства прибывшего червячка.");
            creditSource.Validate(); creditTarget.Validate();
            var legacy = new World(); var serializer = new JavaScriptSerializer();
            var legacyRaw = serializer.Deserialize<Dictionary<string, object>>(legacy.ExportJson());
            // Strips the migration lists and identity fields to imitate a save written before they
            // existed.
            legacyRaw.Remove("MigrationOutbox"); legacyRaw.Remove("MigrationReceipts");
            foreach (object rawWorm in (System.Collections.IEnumerable)legacyRaw["Worms"]) {
                var worm = (Dictionary<string, object>)rawWorm;
                foreach (string field in new[] { "GlobalId", "OriginWorldId", "ParentGlobalId", "SecondParentGlobalId", "GlobalLineageRoot", "MigrationCount" }) worm.Remove(field);
            }
            World migratedLegacy = FromJson(serializer.Serialize(legacyRaw));
            if (string.IsNullOrEmpty(migratedLegacy.Find(3).GlobalLineageRoot) || migratedLegacy.MigrationOutbox.Count != 0)
                throw new Exception("Старые сохранения должны получать глобальные паспорта без сброса.");
            return "PASS: persistent migration escrow, all controllers, 64-bit UTC passports, stable/global genealogy, local ID remap, safe guest names, repeated delivery/receipt, two-hop API lineage, explicit durable rejection, rollback capacity/bank safety, legacy upgrade and both token/money supplies.";
        }

        /// <summary>
        /// Runs 2000 seeded ticks, validating every 100, then checks save and load, pause,
        /// stepping, speed, trade rules, peer learning, chat, reset, reproduction, buildings,
        /// tokens, death and inheritance, tax, pensions, treatment, projects, ministries, avatars,
        /// API lineage and succession, and finally the migration tests.
        /// </summary>
        public static string SelfTest()
        {
            var world = new World();
            world.random = new Random(12345);
            world.Reset();
            for (int i=0;i<2000;i++) { world.Tick(); if (i%100==0) world.Validate(); }
            world.Validate();
            if (world.Worms.Count<2 || world.Births<1 || world.Trades<1) throw new Exception("Популяция и экономика не развились.");
            int before=world.Worms.Count; long ticks=world.Ticks;
            World loaded = FromJson(world.ExportJson());
            if (loaded.Worms.Count!=before || loaded.Ticks!=ticks) throw new Exception("Ошибка сохранения.");
            // A paused world must ignore Tick, while the tick command still advances it by exactly
            // two.
            loaded.Command("pause", null); loaded.Tick();
            if (loaded.Ticks!=ticks) throw new Exception("Ошибка паузы.");
            loaded.Command("tick", new Dictionary<string, object>{{"count",2}});
            if (loaded.Ticks!=ticks+2 || loaded.Running) throw new Exception("Ошибка пошагового режима.");
            loaded.Command("speed", new Dictionary<string, object>{{"milliseconds",100}});
            if (loaded.Speed!=100) throw new Exception("Ошибка настройки скорости.");
            bool rejected=false;
            try { loaded.Command("trade", new Dictionary<string, object>{{"sellerId",loaded.Worms[0].Id},{"buyerId",loaded.Worms[0].Id}}); }
            catch (ArgumentException) { rejected=true; }
            if (!rejected) throw new Exception("Некорректная сделка не отклонена.");
            loaded.Validate();
            var snapshot = world.GetSnapshot();
            long beforeBank = loaded.Bank; var beforeWorm = loaded.Worms[0].Balance;
            loaded.LearnFromPeer(snapshot);
            if (loaded.PeerObservations != 1 || loaded.Bank != beforeBank || loaded.Worms[0].Balance != beforeWorm) throw new Exception("Ошибка безопасного обмена опытом.");
            loaded.Command("say", new Dictionary<string, object>{{"text","Hello!"},{"language","en"}});
            loaded.Command("receive_message", new Dictionary<string, object>{{"text","Дорообо!"},{"language","sah"},{"worldId","peer-test"}});
            if (!loaded.Messages[loaded.Messages.Count-1].External || loaded.Messages[loaded.Messages.Count-1].Transport != "lan") throw new Exception("Ошибка межмирового чата.");
            loaded.Command("receive_message", new Dictionary<string, object>{{"text","Hello!"},{"language","en"},{"worldId","internet-peer"},{"transport","internet"}});
            if (loaded.Messages[loaded.Messages.Count-1].Transport != "internet") throw new Exception("Ошибка транспорта интернет-чата.");
            bool badTransport=false; try{loaded.Command("receive_message",new Dictionary<string, object>{{"text","Hi"},{"transport","file"}});}catch(ArgumentException){badTransport=true;}
            if(!badTransport) throw new Exception("Некорректный транспорт чата не отклонён.");
            loaded.Validate();
            loaded.Reset();
            if (loaded.Worms.Count != 4 || loaded.Ticks!=0) throw new Exception("Ошибка перезапуска.");
            loaded.Command("spawn", null);
            if (loaded.Births<1 || (loaded.Births>3 && loaded.Births!=7) || loaded.Worms[4].SecondParentId<2) throw new Exception("Ошибка парного размножения.");
            loaded.Command("feed", new Dictionary<string, object>{{"id",2},{"amount",20}});
            loaded.Command("trade", new Dictionary<string, object>{{"sellerId",2},{"buyerId",1},{"amount",1},{"price",20}});
            loaded.Command("feed", new Dictionary<string, object>{{"id",1},{"amount",20}});
            // Moves 100 from the bank to worm 1 as taxed revenue so it can afford the buildings
            // without breaking conservation.
            loaded.Bank -= 100; loaded.CreditRevenue(loaded.Worms[0],100);
            loaded.Command("build_house", new Dictionary<string, object>{{"wormId",1}});
            loaded.Command("build_garden", new Dictionary<string, object>{{"wormId",1}});
            loaded.Command("buy_token", new Dictionary<string, object>{{"wormId",1},{"amount",10}});
            loaded.Command("sell_token", new Dictionary<string, object>{{"wormId",1},{"amount",5}});
            if (loaded.Worms[0].Tokens!=5 || loaded.Worms[0].House!=1 || loaded.Worms[0].Garden!=1) throw new Exception("Ошибка построек или обменника.");
            loaded.Validate();
            var mortal = new World();
            mortal.random = new Random(1);
            mortal.Command("buy_token", new Dictionary<string, object>{{"wormId",1},{"amount",10}});
            Worm old = mortal.Worms[0];
            // 31 days old exceeds the 30-day lifespan, so worm 1 dies and the first living worm
            // inherits its 10 tokens.
            old.BornUtcTicks = DateTime.UtcNow.AddDays(-31).Ticks;
            mortal.Tick(); mortal.Validate();
            if (mortal.Deaths!=1 || mortal.Worms.Count!=3 || mortal.Worms[0].Tokens!=10) throw new Exception("Ошибка наследования.");
            foreach (Worm w in mortal.Worms) w.BornUtcTicks = DateTime.UtcNow.AddDays(-31).Ticks;
            mortal.Tick(); mortal.Validate();
            if (mortal.Deaths!=4 || mortal.Worms.Count!=0 || mortal.TokenReserve!=1000000) throw new Exception("Ошибка вымирания.");
            int seed=0;
            // Finds a seed whose first draw after a Next(4) is below 0.01, matching the calls
            // spawn makes: Reproduce picks a mate start with Next(4) among four worms, then rolls
            // the litter.
            for (; seed<10000; seed++) { var r=new Random(seed); r.Next(4); if (r.NextDouble()<0.01) break; }
            var sevenChild = new World();
            sevenChild.random = new Random(seed);
            sevenChild.Command("spawn", null);
            sevenChild.Validate();
            if (sevenChild.Births!=7 || sevenChild.Litters!=1 || sevenChild.Worms.Count!=11) throw new Exception("Ошибка редкого помёта из семи детей.");
            var bachelor = new World();
            // With preference none the founder cannot reproduce, so spawn must throw and no births
            // are counted.
            bachelor.Worms[0].PartnerPreference="none";
            bool bachelorRejected=false;
            try{bachelor.Command("spawn",null);}catch(ArgumentException){bachelorRejected=true;}
            if (!bachelorRejected || bachelor.Births!=0) throw new Exception("Холостяк не должен участвовать в размножении.");
            var estate=new World();
            estate.Command("build_house", new Dictionary<string, object>{{"wormId",1}});
            estate.Command("feed", new Dictionary<string, object>{{"id",1},{"amount",10}});
            estate.Command("build_garden", new Dictionary<string, object>{{"wormId",1}});
            estate.Command("move", new Dictionary<string, object>{{"id",1},{"x",12},{"y",11}});
            estate.Validate();
            if (estate.Worms[0].HomeY!=12 || estate.Worms[0].GardenY!=12 || estate.Worms[0].Y!=11) throw new Exception("Постройки должны оставаться на месте.");
            var gross=new World();
            // Four forced gathers earn 4 × 25 = 100 gross, so exactly 25 goes to tax and the
            // balance rises from 400 to 475.
            for (int i=0;i<4;i++) gross.Perform(gross.Worms[0],0,true);
            gross.Validate();
            if (gross.PensionFund!=25 || gross.TaxCollected!=25 || gross.Worms[0].Balance!=475 || gross.Worms[0].TaxRemainder!=0 || gross.Worms[0].TaxesPaid!=25)
                throw new Exception("Налог с выручки 100 должен равняться ровно 25.");
            var priced=new World();
            priced.Trade(priced.Worms[0],priced.Worms[1],1,100);
            priced.Validate();
            if (priced.PensionFund!=25 || priced.Worms[0].Balance!=475) throw new Exception("Ошибка налога с продажи еды.");
            var citizen=new World();
            citizen.Bank-=10000; citizen.CreditRevenue(citizen.Worms[0],10000);
            // Born 21 days ago and last checked 2 days ago: two pension days pay 100, and one day
            // of decay leaves health at 95.
            Worm senior=citizen.Worms[0]; senior.BornUtcTicks=DateTime.UtcNow.AddDays(-21).Ticks; senior.LastHealthUtcTicks=DateTime.UtcNow.AddDays(-2).Ticks;
            citizen.ProcessAging();
            if (citizen.PensionsPaid!=100 || senior.Health< 94.9 || senior.Health>95.1) throw new Exception("Ошибка ежедневной пенсии или старения после 20 дней.");
            citizen.ProcessAging(); if (citizen.PensionsPaid!=100) throw new Exception("Пенсия не должна дублироваться в тот же день.");
            senior.Health=60;
            citizen.Command("treat", new Dictionary<string, object>{{"wormId",senior.Id}});
            if (senior.Health!=90 || citizen.MedicalTreatments!=1) throw new Exception("Ошибка лечения.");
            // Health 60 is below 70, so ProcessAging treats it back up to about 90.
            senior.Health=60; citizen.ProcessAging();
            if (senior.Health<89.9 || citizen.MedicalTreatments!=2) throw new Exception("Ошибка автоматического лечения.");
            citizen.Command("treasury_spend", new Dictionary<string, object>{{"kind","territory"}});
            citizen.Command("treasury_spend", new Dictionary<string, object>{{"kind","decoration"}});
            double priceBeforeSupport=citizen.TokenPrice;
            citizen.Command("treasury_spend", new Dictionary<string, object>{{"kind","token_support"},{"amount",200}});
            citizen.Validate();
            if (citizen.DevelopmentLevel!=1 || citizen.DecorationLevel!=1 || citizen.PublicProjects.Count!=2 || citizen.PublicSpending!=500 || citizen.TokenSupportSpent!=200 || citizen.TokenPrice<=priceBeforeSupport)
                throw new Exception("Ошибка финансирования общественных проектов или поддержки курса.");
            FromJson(citizen.ExportJson()).Validate();
            var ministry=new World();
            // A fund of 60,000 with one day due pays 57,000 and leaves 3,000.
            ministry.Bank-=60000; ministry.PensionFund+=60000; ministry.MinistryLastPaymentUtcTicks=DateTime.UtcNow.AddDays(-1).Ticks;
            ministry.ProcessMinistry(); ministry.Validate();
            if (ministry.MinistryBalance!=57000 || ministry.MinistryPaid!=57000 || ministry.MinistryDue!=0 || ministry.PensionFund!=3000)
                throw new Exception("Министерство должно получить ровно 57000 харчы за сутки.");
            ministry.ProcessMinistry(); if (ministry.MinistryPaid!=57000) throw new Exception("Дневной бюджет министерства не должен дублироваться.");
            ministry.Command("ministry_spend",new Dictionary<string,object>{{"kind","territory"}});
            ministry.Command("ministry_spend",new Dictionary<string,object>{{"kind","decoration"}});
            ministry.Command("ministry_spend",new Dictionary<string,object>{{"kind","token_support"},{"amount",400}});
            ministry.Validate();
            if (ministry.MinistryBalance!=56300 || ministry.MinistrySpending!=700) throw new Exception("Ошибка расходов министерства.");
            // An empty fund keeps one day due without paying; a later inflow of 60,000 pays it.
            var empty=new World(); empty.MinistryLastPaymentUtcTicks=DateTime.UtcNow.AddDays(-1).Ticks; empty.ProcessMinistry(); empty.ProcessMinistry(); empty.Validate();
            if (empty.MinistryPaid!=0 || empty.MinistryDue!=57000) throw new Exception("Нельзя создавать бюджет при пустой сумке.");
            empty.Bank-=60000; empty.PensionFund+=60000; empty.ProcessMinistry(); empty.Validate();
            if (empty.MinistryPaid!=57000 || empty.MinistryDue!=0) throw new Exception("Ошибка оплаты задолженности министерству.");
            FromJson(ministry.ExportJson()).Validate();
            var mental=new World(); mental.Bank-=40000; mental.PensionFund+=40000; mental.Society.MentalLastPaymentUtcTicks=DateTime.UtcNow.AddDays(-1).Ticks;
            mental.Society.Tick(mental);
            if (mental.Society.MentalPaid!=38000 || mental.Society.MentalBalance!=38000) throw new Exception("Ошибка бюджета министерства психологии.");
            mental.Worms[0].Stress=80;
            // Expected results: stress 80 falls to 55, and the psychologist, worm 2, earns 10
            // taxed revenue, leaving balance 408 and remainder 2.
            mental.Command("peace_session",new Dictionary<string,object>{{"wormId",2}});
            mental.Validate();
            if (mental.Worms[0].Stress!=55 || mental.Worms[1].Balance!=408 || mental.Society.MentalBalance!=37990 || mental.Worms[1].TaxRemainder!=2 || mental.PensionFund!=2002)
                throw new Exception("Психолог должен получить облагаемые налогом 10 харчы и уменьшить стресс.");
            mental.Command("buy_komuskel",new Dictionary<string,object>{{"wormId",1},{"amount",20}});
            mental.Command("sell_komuskel",new Dictionary<string,object>{{"wormId",1},{"amount",10}});
            mental.Validate();
            if (mental.Worms[0].DefenseTokens!=10) throw new Exception("Ошибка второго токен-рынка.");
            // Tick 1 and a funded pension pot let the defense budget be paid once.
            var defense=new World(); defense.Ticks=1; defense.Bank-=100000; defense.PensionFund+=100000; defense.Society.DefenseLastPaymentUtcTicks=DateTime.UtcNow.AddDays(-1).Ticks;
            defense.Society.Tick(defense);
            if (defense.Society.DefensePaid<10000 || defense.Society.DefensePaid>800000) throw new Exception("Некорректный дневной бюджет министерства защиты.");
            defense.Command("defense_support",new Dictionary<string,object>{{"amount",20}});
            defense.Validate();
            if (defense.Society.ProtectionEvents!=1 || defense.Society.TotalTokenReserve()!=1000000) throw new Exception("Защита должна использовать и возвращать Көмүскэл в резерв.");
            var noDefense=new World();
            noDefense.Command("buy_komuskel",new Dictionary<string,object>{{"wormId",1},{"amount",10}});
            // A worm dying with 10 defense tokens must return them to the society reserve.
            Worm soonDead=noDefense.Worms[0]; soonDead.BornUtcTicks=DateTime.UtcNow.AddDays(-31).Ticks;
            noDefense.Tick(); noDefense.Validate();
            if (noDefense.Society.KomuskelReserve!=1000000) throw new Exception("После смерти Көмүскэл должен сохраниться в резерве.");
            FromJson(mental.ExportJson()).Validate();
            // Compatibility with older saves: without a society block the bank model stays the same.
            var legacy=new World();
            var serializer=new JavaScriptSerializer();
            var legacyRaw=serializer.Deserialize<Dictionary<string,object>>(legacy.ExportJson());
            legacyRaw.Remove("Society");
            legacyRaw["Bank"]=Convert.ToInt64(legacyRaw["Bank"],System.Globalization.CultureInfo.InvariantCulture)+legacy.Society.KomuskelCash;
            FromJson(serializer.Serialize(legacyRaw)).Validate();
            var dualAvatars = new World();
            Worm aital = dualAvatars.Find(3), kesha = dualAvatars.Find(4);
            if (aital.Name != "Aital" || aital.Controller != "agent" || kesha.Name != "Kesha" || kesha.Controller != "human") throw new Exception("Нужны отдельные аватары Aital и Kesha.");
            // Kesha moves by command, then 100 ticks must leave both controlled avatars in place
            // with unchanged learning counts.
            dualAvatars.Command("move", new Dictionary<string,object>{{"id",4},{"x",12},{"y",14}});
            long humanLearningBefore = kesha.LearnedActions;
            for (int i=0;i<100;i++) dualAvatars.Tick();
            dualAvatars.Validate();
            if (aital.X != 11 || aital.Y != 12 || aital.LearnedActions != 0 || kesha.X != 12 || kesha.Y != 14 || kesha.LearnedActions != humanLearningBefore) throw new Exception("Управляемые аватары не должны выполнять самостоятельные действия.");
            var apiWorld=new World();
            apiWorld.Command("agent_identity", new Dictionary<string,object>{{"agentName","Claude Code"}});
            if (apiWorld.Find(3).AgentName!="Claude") throw new Exception("Источник Aital должен обозначаться известным ИИ.");
            apiWorld.Command("spawn", new Dictionary<string,object>{{"parentId",3}});
            Worm daughter=apiWorld.Worms[4];
            if (!daughter.ApiEntitled || daughter.ApiLineageRootId!=3 || daughter.Controller!="autonomous" || daughter.AgentName!="Claude") throw new Exception("Первое поколение Aital должно унаследовать API-права.");
            // Moves the daughter next to the first-generation child and makes her an adult without
            // a recent birth, so a second generation can be spawned.
            daughter.X=daughter.PreviousX=14; daughter.Y=daughter.PreviousY=12; daughter.Age=20; daughter.LastBirthTick=-180;
            daughter.Gender="female"; daughter.PartnerPreference="male";
            int beforeSecondGeneration=apiWorld.Worms.Count;
            apiWorld.Command("spawn", new Dictionary<string,object>{{"parentId",daughter.Id}});
            if (!apiWorld.Worms[beforeSecondGeneration].ApiEntitled || apiWorld.Worms[beforeSecondGeneration].ApiLineageRootId!=3) throw new Exception("API-права должны наследоваться во втором поколении.");
            apiWorld.Command("take_control", new Dictionary<string,object>{{"wormId",daughter.Id},{"agentName","Codex"}});
            if (daughter.Controller!="agent" || daughter.AgentName!="Codex") throw new Exception("ИИ должен получать управление правомочным потомком.");
            apiWorld.Command("agent_identity", new Dictionary<string,object>{{"wormId",daughter.Id},{"agentName","Unknown model"}});
            if (daughter.AgentName!="AI") throw new Exception("Неизвестный ИИ должен обозначаться AI.");
            apiWorld.Command("release_control", new Dictionary<string,object>{{"wormId",daughter.Id}});
            if (daughter.Controller!="autonomous") throw new Exception("Освобождённый потомок должен жить самостоятельно.");
            bool humanApiRejected=false;
            try{apiWorld.Command("take_control",new Dictionary<string,object>{{"wormId",4}});}catch(ArgumentException){humanApiRejected=true;}
            if (!humanApiRejected) throw new Exception("Kesha должен оставаться человеческим аватаром.");
            apiWorld.Validate();
            var succession=new World();
            long originalBirthTicks=succession.Find(1).BornUtcTicks;
            // When Aital expires, worm 1 must take the role without a new birth, keeping the same
            // lineage root and its own birth time.
            Worm oldAital=succession.Find(3); oldAital.BornUtcTicks=DateTime.UtcNow.AddDays(-31).Ticks;
            succession.Tick(); succession.Validate();
            Worm heir=succession.Worms.Find(candidate => candidate.Name == "Aital");
            if (heir==null || heir.Id!=1 || heir.Controller!="agent" || !heir.ApiEntitled || heir.ApiLineageRootId!=3 || heir.BornUtcTicks!=originalBirthTicks || succession.Worms.Count!=3)
                throw new Exception("Аватар Aital должен передаваться живому жителю без нового рождения.");
            string migrationMessage = MigrationSelfTest();

            return "PASS: 2000 generations; population "+before+"; conserved 1,000,000,000 kharchy and both 1,000,000-token supplies; pair litters, 30-day lifespan, identities, inheritance, extinction, trade, housing, gardens, two AMMs, exact 25% revenue tax, daily pensions, aging health, treatment, public projects, token price support, ministries/arrears/spending, psychologist taxed salary, conflict/fictional defense, Aital/Kesha control, multi-generation API entitlement, avatar succession, online learning, peer memory, multilingual chat, save/load migration, pause, step, reset and command validation. " + migrationMessage;
        }
    }
}
