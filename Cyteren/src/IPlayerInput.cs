/*
 * Player control source, advanced by Tick with a time step and read for movement, yaw and action
 * flags.
 */
using UnityEngine;

namespace Cyteren
{
    public interface IPlayerInput
    {
        void Tick(float dt);
        Vector3 Move { get; }
        float Yaw { get; }
        bool Sprint { get; }
        bool Jump { get; }
        bool Wave { get; }
    }
}
