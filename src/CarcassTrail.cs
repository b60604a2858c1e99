using UnityEngine;

namespace TheDeadRemain
{
    internal sealed partial class Carcass
    {
    }
}
