/*
 * Releases the singleton's list handle on removal: OnRemoved casts the raw component pointer and
 * calls ClearPointers, which resets ingameEntityList to default.
 */
namespace Quantum
{
    using Quantum.Core;

    public unsafe partial struct GameComponent : IComponentSingleton
    {
        public void ClearPointers(FrameBase f, EntityRef entity)
        {
            ingameEntityList = default;
        }

        public static void OnRemoved(FrameBase frame, EntityRef entity, void* ptr)
        {
            GameComponent* component = (GameComponent*)ptr;
            component->ClearPointers((Frame)frame, entity);
        }
    }
}
