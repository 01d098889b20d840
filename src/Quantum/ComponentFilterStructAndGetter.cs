/*
 * Shared parts of ComponentFilterStruct<T> and ComponentGetter<T>: the struct filter keeps the
 * same inverted culling flag and forwards both Reset overloads to its state, while TryGet by value
 * calls a pointer-taking TryGet overload and copies the result out only on success.
 */
namespace Quantum {
  using Quantum.Core;

  public ref partial struct ComponentFilterStruct<T> where T : unmanaged
   {
     private ComponentFilterState _state;
     private ComponentFilterStructMeta _meta;
     private unsafe ComponentDataBuffer* _buffers;
     
     public bool UseCulling {
       readonly get => !_state._cullingSuccess;
       set => _state._cullingSuccess = !value;
     }
     
     public void Reset() {
       _state.Reset();
     }
     
     public bool Reset(int offset, int count) {
       return _state.Reset(offset, count);
     }

   }
   
  public partial struct ComponentGetter<T> where T : unmanaged
  {
    
    private ComponentFilterStructMeta _meta;

    internal ComponentGetter(ComponentFilterStructMeta meta)
    {
      _meta = meta;
    }

    public unsafe bool TryGet(FrameBase f, EntityRef entity, out T result) {
      var value = default(T);
      if (TryGet(f, entity, &value)) {
        result = value;
        return true;
      }
      
      result = default;
      return false;
    }
  }
}
