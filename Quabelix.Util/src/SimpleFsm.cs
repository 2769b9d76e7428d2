using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Quabelix.Util
{
    public class SimpleFsm<TState>
        where TState : Enum
    {
        private TState currentState;

        public SimpleFsm(TState initState)
        {
            AssertValidTargetState(initState, nameof(initState));
            this.currentState = initState;
        }

        public TState CurrentState => this.currentState;

        public bool TryTransitionState(TState fromStateMask, TState toState)
        {
            AssertValidTargetState(toState, nameof(toState));

            if (!CurrentStateIs(fromStateMask))
            {
                return false;
            }

            this.currentState = toState;
            return true;
        }

        public bool CurrentStateIs(TState stateMask)
            => (GetStateValue(this.currentState) & GetStateValue(stateMask)) != 0;

        private static void AssertValidTargetState(TState toState, string toStateParamName)
        {
            ulong toStateValue = GetStateValue(toState);
            if (toStateValue == 0 || (toStateValue & (toStateValue - 1)) != 0)
            {
                string errorMessage = string.Format(
                    CultureInfo.InvariantCulture,
                    "Invalid target state: {0}",
                    toState);
                throw new ArgumentException(errorMessage, toStateParamName);
            }
        }

        private static ulong GetStateValue(TState state)
        {
            // Enums are language constructs: from the CLR's point of view, the
            // parameters in this function are not enums but whatever the enum is based on.
            object val = Convert.ChangeType(
                state,
                Enum.GetUnderlyingType(typeof(TState)),
                NumberFormatInfo.InvariantInfo);

            // We can use unchecked on the signed variant, since the value is either a
            // negative or a non-negative number.
            switch (val)
            {
                case ulong ul:
                    return ul;
                case long l:
                    return unchecked((ulong)l);
                default:
                    ulong allOnes = (1ul << (Marshal.SizeOf(val) * 8)) - 1;
                    return unchecked(((ulong)Convert.ToInt64(val, NumberFormatInfo.InvariantInfo) & allOnes));
            }
        }
    }
}
