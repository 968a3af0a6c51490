/*
 * Keeps two ministry budgets and a token exchange for one society. Tick moves money from the
 * world's pension fund into the mental and defense balances. On every 20th world tick it also
 * shifts the threat level, raises worm stress, runs peace sessions for autonomous psychologists
 * and may spend tokens on defense. The exchange prices Көмүскэл from its cash and token reserve,
 * so that cash times reserve never falls after a trade. Command serves the four names that Handles
 * accepts. Validate checks the money identities and that all tokens still add up to the fixed
 * supply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace WormWorld
{
    public sealed class Society
    {
        public const long MentalDailyBudget = 38000;
        public const long KomuskelSupply = 1000000;
        public long MentalBalance;
        public long MentalPaid;
        public long MentalDue;
        public long MentalSpending;
        public long DefenseBalance;
        public long DefensePaid;
        public long DefenseDue;
        public long DefenseHeldTokens;
        public long KomuskelSupportSpent;
        public long ProtectionEvents;
        public long PeaceSessions;
        public double ConflictLevel;
        /// <summary>
        /// The exchange starts with the whole supply in reserve and equal cash, so KomuskelPrice
        /// starts at 1.0.
        /// </summary>
        public long KomuskelReserve = KomuskelSupply;
        public long KomuskelCash = 1000000;
        /// <summary>
        /// Both payment clocks start at construction time, so nothing accrues until a full day has
        /// passed.
        /// </summary>
        public long MentalLastPaymentUtcTicks = DateTime.UtcNow.Ticks;
        public long DefenseLastPaymentUtcTicks = DateTime.UtcNow.Ticks;
        public double ThreatLevel = 0.05;

        public long DefenseDailyBudget
        {
            get
            {
                // At the starting threat of 0.05 this is 10000 + 39500 = 49500 a day; at threat 1
                // it reaches 800000.
                return 10000 + (long)Math.Round(790000 * ThreatLevel);
            }
        }

        public double KomuskelPrice
        {
            get
            {
                // The Math.Max guard keeps the division defined if the reserve ever reaches zero.
                return (double)KomuskelCash / Math.Max(1, KomuskelReserve);
            }
        }

        public long TotalMoney()
        {
            // checked makes an overflowing sum throw instead of wrapping.
            return checked(MentalBalance + DefenseBalance + KomuskelCash);
        }

        public long TotalTokenReserve()
        {
            return checked(KomuskelReserve + DefenseHeldTokens);
        }

        public void ReturnDefenseTokens(long amount)
        {
            // The upper bound keeps the reserve at or below KomuskelSupply after the addition.
            if (amount < 0 || amount > KomuskelSupply - KomuskelReserve)
            {
                throw new ArgumentException("Некорректное наследство Көмүскэл.");
            }
            KomuskelReserve += amount;
        }

        static double Bound(double value)
        {
            return Math.Max(0, Math.Min(100, value));
        }

        static long PensionReserve(World world)
        {
            // Worms at least twenty days old count as adults, and each adult holds back 50 of the
            // pension fund, with 200 as the floor. Three adults give 200; ten give 500.
            var adults = 0;
            var now = DateTime.UtcNow.Ticks;
            foreach (var worm in world.Worms)
            {
                // Twenty days in ticks.
                if (now - worm.BornUtcTicks >= 20 * TimeSpan.TicksPerDay)
                {
                    adults++;
                }
            }
            return Math.Max(200, adults * 50);
        }

        void Fund(World world)
        {
            var now = DateTime.UtcNow.Ticks;
            // Accrual counts whole days only, capped at 30 per call. The clock moves forward by
            // the same whole days, so any leftover part of a day and any days beyond the cap
            // accrue on later calls.
            var mentalDays = Math.Min(30L, Math.Max(0L, (now - MentalLastPaymentUtcTicks) / TimeSpan.TicksPerDay));
            if (mentalDays > 0)
            {
                MentalDue = checked(MentalDue + mentalDays * MentalDailyBudget);
                MentalLastPaymentUtcTicks += mentalDays * TimeSpan.TicksPerDay;
            }
            var defenseDays = Math.Min(30L, Math.Max(0L, (now - DefenseLastPaymentUtcTicks) / TimeSpan.TicksPerDay));
            if (defenseDays > 0)
            {
                // Defense accrual uses the budget at the current ThreatLevel, not the levels that
                // held on the earlier days.
                DefenseDue = checked(DefenseDue + defenseDays * DefenseDailyBudget);
                DefenseLastPaymentUtcTicks += defenseDays * TimeSpan.TicksPerDay;
            }
            var reserve = PensionReserve(world);
            // Mental payouts come only in whole daily budgets, which keeps MentalDue a multiple of
            // MentalDailyBudget as Validate requires. Each payout must leave the pension fund at
            // or above the reserve, and one call makes at most 30 payouts.
            for (var day = 0; day < 30 && MentalDue >= MentalDailyBudget
                && world.PensionFund - MentalDailyBudget >= reserve; day++)
            {
                world.PensionFund -= MentalDailyBudget;
                MentalBalance += MentalDailyBudget;
                MentalPaid += MentalDailyBudget;
                MentalDue -= MentalDailyBudget;
            }
            for (var day = 0; day < 30 && DefenseDue > 0; day++)
            {
                // Defense payouts may be partial, so the last one can be smaller than the daily
                // budget.
                var amount = Math.Min(DefenseDue, DefenseDailyBudget);
                if (world.PensionFund - amount < reserve) break;
                world.PensionFund -= amount;
                DefenseBalance += amount;
                DefensePaid += amount;
                DefenseDue -= amount;
            }
        }

        public void Tick(World world)
        {
            Fund(world);
            // Funding runs on every tick; everything below runs only when world.Ticks is a
            // multiple of 20.
            if (world.Ticks % 20 != 0) return;
            // Builds a repeatable value from the tick count; the mask keeps the low 31 bits, so
            // the value is never negative.
            var pseudorandom = (world.Ticks * 1103515245L + 12345L) & 0x7fffffffL;
            // The random part moves the threat by at most ±0.02. Every 140th tick, which is also a
            // multiple of 20, adds 0.16; all other runs subtract 0.003. The result is clamped to
            // 0..1.
            ThreatLevel = Math.Max(0, Math.Min(1, ThreatLevel + (pseudorandom / 2147483647.0 - 0.5) * 0.04
                + (world.Ticks % 140 == 0 ? 0.16 : -0.003)));
            var conflict = 0.0;
            foreach (var worm in world.Worms)
            {
                // Example: with 100 worms, a balance under 100 and threat 0.2, stress rises by 0.5
                // + 0.4 + 0.1 = 1.0, capped at 100.
                var increase = world.Worms.Count / 200.0 + (worm.Balance < 100 ? 0.4 : 0);
                worm.Stress = Bound(worm.Stress + increase + ThreatLevel * 0.5);
                conflict += worm.Stress;
            }
            ConflictLevel = world.Worms.Count == 0 ? 0 : conflict / world.Worms.Count;
            foreach (var psychologist in world.Worms)
            {
                // Checking MentalBalance here means Peace cannot throw. Each session costs 10, so
                // once the balance falls below 10 the remaining psychologists are skipped.
                if (psychologist.Role != "psychologist" || psychologist.Controller != "autonomous" || MentalBalance < 10) continue;
                var nearby = false;
                foreach (var other in world.Worms)
                {
                    // Uses Manhattan distance. The psychologist counts as a nearby worm when its
                    // own stress is 5 or more.
                    if (Math.Abs(other.X - psychologist.X) + Math.Abs(other.Y - psychologist.Y) <= 4
                        && other.Stress >= 5)
                    {
                        nearby = true;
                        break;
                    }
                }
                if (nearby) Peace(world, psychologist);
            }
            if (ThreatLevel >= 0.1)
            {
                // Passing required=false makes the call return quietly if tokens or money are
                // short.
                SupportDefense(20, false);
            }
            // Conflict is measured again because peace sessions may have lowered stress since the
            // first measurement.
            conflict = 0;
            foreach (var worm in world.Worms) conflict += worm.Stress;
            ConflictLevel = world.Worms.Count == 0 ? 0 : conflict / world.Worms.Count;
        }

        void Peace(World world, Worm psychologist)
        {
            if (psychologist.Role != "psychologist")
            {
                throw new ArgumentException("Нужен житель-психолог.");
            }
            if (MentalBalance < 10)
            {
                throw new ArgumentException("Министерству психологии нужно 10 харчы.");
            }
            // Spending and balance move together, which keeps MentalBalance equal to MentalPaid
            // minus MentalSpending.
            MentalBalance -= 10;
            MentalSpending += 10;
            world.CreditRevenue(psychologist, 10);
            foreach (var worm in world.Worms)
            {
                if (Math.Abs(worm.X - psychologist.X) + Math.Abs(worm.Y - psychologist.Y) <= 4)
                {
                    // Every worm within distance 4 is affected, the psychologist included.
                    worm.Stress = Bound(worm.Stress - 25);
                    worm.Health = Bound(worm.Health + 2);
                }
            }
            psychologist.Action = "peace";
            PeaceSessions++;
        }

        long BuyQuote(long amount)
        {
            if (amount < 1 || amount >= KomuskelReserve)
            {
                throw new ArgumentException("Недостаточно Көмүскэл в обменнике.");
            }
            // Constant-product price, rounded up. With cash and reserve both at 1000000, buying 10
            // costs ceil(10000000 / 999990) = 11.
            return (long)Math.Ceiling((decimal)KomuskelCash * amount / (KomuskelReserve - amount));
        }

        long SellQuote(long amount)
        {
            if (amount < 1 || amount > KomuskelSupply)
            {
                throw new ArgumentException("Некорректное количество Көмүскэл.");
            }
            // Rounded down. With cash and reserve both at 1000000, selling 10 pays floor(10000000
            // / 1000010) = 9.
            return (long)Math.Floor((decimal)KomuskelCash * amount / (KomuskelReserve + amount));
        }

        void SupportDefense(int amount, bool required)
        {
            if (DefenseHeldTokens < amount)
            {
                var missing = amount - DefenseHeldTokens;
                // The ministry buys only the tokens it lacks. This check runs first so that
                // BuyQuote's own check, which would always throw, is never reached.
                if (missing >= KomuskelReserve)
                {
                    if (required) throw new ArgumentException("Недостаточно Көмүскэл в обменнике.");
                    return;
                }
                var cost = BuyQuote(missing);
                if (DefenseBalance < cost)
                {
                    if (required) throw new ArgumentException("Министерству защиты недостаточно харчы.");
                    return;
                }
                DefenseBalance -= cost;
                KomuskelCash += cost;
                KomuskelReserve -= missing;
                DefenseHeldTokens += missing;
                // Tracking the cost in KomuskelSupportSpent keeps DefenseBalance equal to
                // DefensePaid minus KomuskelSupportSpent.
                KomuskelSupportSpent += cost;
            }
            DefenseHeldTokens -= amount;
            // The tokens go back into the exchange reserve, so the total token count does not
            // change.
            KomuskelReserve += amount;
            // Each token lowers the threat by 0.004, up to 0.25 per call; 20 tokens lower it by
            // 0.08.
            ThreatLevel = Math.Max(0, ThreatLevel - Math.Min(0.25, amount * 0.004));
            ProtectionEvents++;
        }

        public bool Handles(string name)
        {
            return name == "buy_komuskel" || name == "sell_komuskel"
                || name == "defense_support" || name == "peace_session";
        }

        public void Command(World world, string name, Dictionary<string, object> args)
        {
            if (args == null) args = new Dictionary<string, object>();
            if (name == "defense_support")
            {
                // This command needs no worm, and a shortfall throws because required is true.
                SupportDefense(ReadInt(args, "amount", 20, 1, 10000), true);
                return;
            }
            // The "id" key is read and range-checked first, even when "wormId" is present. With no
            // worms and neither key given, the fallback is 0, which fails the outer minimum of 1
            // and throws.
            var id = ReadInt(args, "wormId", ReadInt(args, "id", world.Worms.Count > 0 ? world.Worms[0].Id : 0, 0, int.MaxValue), 1, int.MaxValue);
            var worm = world.Worms.Find(item => item.Id == id);
            if (worm == null)
            {
                throw new ArgumentException("Червячок с таким id не найден.");
            }
            if (name == "peace_session")
            {
                Peace(world, worm);
                return;
            }
            var amount = ReadInt(args, "amount", 10, 1, 10000);
            if (name == "buy_komuskel")
            {
                // BuyQuote throws when the amount is not below the current reserve.
                var cost = BuyQuote(amount);
                if (worm.Balance < cost)
                {
                    throw new ArgumentException("Недостаточно харчы для покупки Көмүскэл.");
                }
                worm.Balance -= cost;
                KomuskelCash += cost;
                KomuskelReserve -= amount;
                worm.DefenseTokens += amount;
                worm.Action = "buy_komuskel";
            }
            else if (name == "sell_komuskel")
            {
                if (worm.DefenseTokens < amount)
                {
                    throw new ArgumentException("Недостаточно токенов Көмүскэл.");
                }
                var quote = SellQuote(amount);
                // A sale that would pay less than 1 is refused, so tokens are never given up for
                // nothing.
                if (quote < 1)
                {
                    throw new ArgumentException("Слишком малая продажа Көмүскэл.");
                }
                worm.DefenseTokens -= amount;
                KomuskelReserve += amount;
                KomuskelCash -= quote;
                world.CreditRevenue(worm, quote);
                worm.Action = "sell_komuskel";
            }
            else throw new ArgumentException("Неизвестная команда общества.");
        }

        static int ReadInt(Dictionary<string, object> args, string key, int fallback, int min, int max)
        {
            object raw;
            var value = fallback;
            if (args.TryGetValue(key, out raw))
            {
                // A value is read by turning it into an invariant-culture string and parsing it as
                // an int. Both "12" and a boxed 12L pass; null, booleans, fractions and values
                // outside the int range throw.
                if (raw == null || raw is bool || !int.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                {
                    throw new ArgumentException("Некорректный параметр " + key + ".");
                }
            }
            // The fallback is range-checked too, so a bad default throws just like bad input.
            if (value < min || value > max)
            {
                throw new ArgumentException("Параметр " + key + " вне допустимого диапазона.");
            }
            return value;
        }

        public Dictionary<string, object> GetSnapshot(World world)
        {
            // Threat is rounded to 4 places and conflict to 2. The two supply keys carry the same
            // value.
            return new Dictionary<string, object> {
                { "mentalMinistry", new Dictionary<string, object> {
                    { "balance", MentalBalance }, { "dailyBudget", MentalDailyBudget },
                    { "due", MentalDue }, { "paid", MentalPaid },
                    { "spending", MentalSpending }
                } },
                { "defenseMinistry", new Dictionary<string, object> {
                    { "balance", DefenseBalance }, { "dailyBudget", DefenseDailyBudget },
                    { "due", DefenseDue }, { "paid", DefensePaid }, { "heldTokens", DefenseHeldTokens },
                    { "threatLevel", Math.Round(ThreatLevel, 4) }
                } },
                { "komuskelPrice", KomuskelPrice }, { "komuskelSymbol", "Көмүскэл" },
                { "token2supply", KomuskelSupply }, { "komuskelSupply", KomuskelSupply },
                { "komuskelReserve", KomuskelReserve }, { "komuskelCash", KomuskelCash },
                { "conflictLevel", Math.Round(ConflictLevel, 2) },
                { "protectionEvents", ProtectionEvents }, { "peaceSessions", PeaceSessions },
                { "komuskelSupportSpent", KomuskelSupportSpent }
            };
        }

        public void Validate(World world)
        {
            // Payment times may run up to one minute past the current clock.
            var upperLimit = DateTime.UtcNow.AddMinutes(1).Ticks;
            if (MentalBalance < 0 || MentalBalance > World.CurrencySupply
                || DefenseBalance < 0 || DefenseBalance > World.CurrencySupply
                || KomuskelCash < 1 || KomuskelCash > World.CurrencySupply
                || KomuskelReserve < 1 || KomuskelReserve > KomuskelSupply
                || DefenseHeldTokens < 0 || DefenseHeldTokens > KomuskelSupply
                || MentalPaid < 0 || MentalDue < 0 || MentalDue % MentalDailyBudget != 0 || MentalSpending < 0 || MentalSpending > MentalPaid
                || MentalBalance != MentalPaid - MentalSpending
                || DefensePaid < 0 || DefenseDue < 0
                || KomuskelSupportSpent < 0 || KomuskelSupportSpent > DefensePaid
                || DefenseBalance != DefensePaid - KomuskelSupportSpent
                || ProtectionEvents < 0 || PeaceSessions < 0
                || MentalLastPaymentUtcTicks < 1 || MentalLastPaymentUtcTicks > upperLimit
                || DefenseLastPaymentUtcTicks < 1 || DefenseLastPaymentUtcTicks > upperLimit
                || double.IsNaN(ThreatLevel) || double.IsInfinity(ThreatLevel) || ThreatLevel < 0 || ThreatLevel > 1
                || double.IsNaN(ConflictLevel) || double.IsInfinity(ConflictLevel) || ConflictLevel < 0 || ConflictLevel > 100)
            {
                throw new InvalidOperationException("Некорректный баланс общества или Көмүскэл.");
            }
            var residentTokens = TotalTokenReserve();
            foreach (var worm in world.Worms)
            {
                if (worm.DefenseTokens < 0 || worm.DefenseTokens > KomuskelSupply
                    || double.IsNaN(worm.Stress) || double.IsInfinity(worm.Stress)
                    || worm.Stress < 0 || worm.Stress > 100)
                {
                    throw new InvalidOperationException("Некорректные средства или стресс жителя.");
                }
                // Tokens can sit in the exchange reserve, the defense ministry, each worm or
                // migrating worms; checked makes an overflow throw OverflowException.
                residentTokens = checked(residentTokens + worm.DefenseTokens);
            }
            foreach (var outbox in world.MigrationOutbox)
            {
                residentTokens = checked(residentTokens + outbox.Worm.DefenseTokens);
            }
            if (residentTokens != KomuskelSupply)
            {
                throw new InvalidOperationException("Общее количество Көмүскэл должно равняться одному миллиону.");
            }
        }
    }
}
