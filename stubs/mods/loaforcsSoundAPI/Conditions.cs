// Stand-in for the loaforcsSoundAPI mod (not the mod itself): the conditions of a sound pack. The
// interior conditions compare with the interior the mod records after a floor is generated
// (RoundManagerPatch.Reporting); on v81 that report fails before recording anything, so they are
// always false.
using loaforcsSoundAPI.LethalCompany.Patches;
using loaforcsSoundAPI.SoundPacks.Data.Conditions;

namespace loaforcsSoundAPI.SoundPacks.Data.Conditions
{
    public interface IContext
    {
    }

    public abstract class Condition
    {
        public abstract bool Evaluate(IContext context);
    }

    // A replacement's "condition" entry: no condition means always.
    public class Conditional
    {
        public Condition Condition { get; set; }

        public bool Evaluate(IContext context)
        {
            return Condition == null || Condition.Evaluate(context);
        }
    }

    // An entry the pack loader could not read.
    public class InvalidCondition : Condition
    {
        public override bool Evaluate(IContext context)
        {
            return false;
        }
    }
}

namespace loaforcsSoundAPI.SoundPacks.Conditions
{
    public class NotCondition : Condition
    {
        public Condition Condition { get; set; }

        public override bool Evaluate(IContext context)
        {
            return !Condition.Evaluate(context);
        }
    }

    // "and" / "or" of several conditions.
    public class LogicGateCondition : Condition
    {
        public bool IsOr { get; set; }
        public Condition[] Conditions { get; set; }

        public override bool Evaluate(IContext context)
        {
            return IsOr ? Or(Conditions, context) : And(Conditions, context);
        }

        protected static bool And(Condition[] conditions, IContext context)
        {
            foreach (Condition c in conditions)
                if (!c.Evaluate(context)) return false;
            return true;
        }

        protected static bool Or(Condition[] conditions, IContext context)
        {
            foreach (Condition c in conditions)
                if (c.Evaluate(context)) return true;
            return false;
        }
    }
}

namespace loaforcsSoundAPI.LethalCompany.Conditions.Dungeon
{
    // True when the current interior's DungeonFlow has this name.
    public class DungeonNameCondition : Condition
    {
        public string Value { get; set; }

        public override bool Evaluate(IContext context)
        {
            return RoundManagerPatch.DungeonName != null && RoundManagerPatch.DungeonName == Value;
        }
    }
}
