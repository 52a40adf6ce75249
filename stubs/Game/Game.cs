// Stand-in for the game's own types that the plugin names: the battle game mode whose lifecycle
// methods it patches, the unit placement cursor whose masks it edits, and the Explosion component
// whose radius it reads by name. They hold state only; the host example calls them.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Landfall.TABS.GameMode
{
    public class BaseGameMode : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEnterBattleState()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RestartMatch()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ResetMatch()
        {
        }
    }
}

namespace Landfall.TABS.UnitPlacement
{
    public class PlacementCursor : MonoBehaviour
    {
        private LayerMask m_primaryActionMask;
        private LayerMask m_invalidUnitPlacementMask;

        public LayerMask PrimaryActionMask
        {
            get { return m_primaryActionMask; }
            set { m_primaryActionMask = value; }
        }

        public LayerMask InvalidUnitPlacementMask
        {
            get { return m_invalidUnitPlacementMask; }
            set { m_invalidUnitPlacementMask = value; }
        }
    }
}

public class Explosion : MonoBehaviour
{
    public float originalExplosionRadius;
}
