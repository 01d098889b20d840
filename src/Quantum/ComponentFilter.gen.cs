/*
 * Walks the entities of a frame that hold a fixed set of two to eight unmanaged component types,
 * and returns each match with pointers to its components or copies of them. Each constructor
 * fetches one ComponentDataBuffer per type from the FrameBase. It picks the buffer with the fewest
 * entries to drive a ComponentBlockIterator, then hands that iterator and the with, any and
 * without sets to a ComponentFilterState, which yields the entities. NextUnsafe asks that state
 * for the next entity and resolves every component through the buffer's sparse-to-dense table and
 * block layout. Next wraps NextUnsafe and copies the values out. Being ref structs, filters live
 * only on the stack and are advanced until Next or NextUnsafe returns false.
 */
namespace Quantum {
  using System.Runtime.CompilerServices;
  using Quantum.Core;
  
  
  /// <summary>
  /// Two-type filter. The two buffer pointers are read once in the constructor and reused on every
  /// step, so the buffers they point at must stay in place while the filter is advanced.
  /// </summary>
  public ref struct ComponentFilter<T0, T1>
    where T0 : unmanaged, IComponent
    where T1 : unmanaged, IComponent
  {
   /// <summary>
   /// Source of entities for NextUnsafe and holder of the culling flag; unlike the buffer pointers
   /// this field is not readonly, since the setter of UseCulling writes into it.
   /// </summary>
   private ComponentFilterState _state;
   /// <summary>
   /// Buffer for T0: NextUnsafe reads its sparse table, block list and block capacity for every
   /// matched entity.
   /// </summary>
   private readonly unsafe ComponentDataBuffer* _t0;
   private readonly unsafe ComponentDataBuffer* _t1;
   
   
   
   /// <summary>
   /// The flag is kept inverted: setting UseCulling to true stores false in _cullingSuccess, and
   /// the getter negates it back, so both sides must stay paired.
   /// </summary>
   public bool UseCulling { 
     readonly get=>!_state._cullingSuccess; 
     set=> _state._cullingSuccess = !value; 
   }
   
   /// <summary>
   /// Builds the filter over frame f; with, any and without reach ComponentFilterState unchanged,
   /// so the rules for matching against those sets live there.
   /// </summary>
   internal unsafe ComponentFilter(FrameBase f, ComponentSet with, ComponentSet any, ComponentSet without)
   {
     this._t0 = f.GetDataBuffer<T0>();
     this._t1 = f.GetDataBuffer<T1>();
     
     // T0's buffer is the first candidate driver; a later buffer replaces it only when its Count
     // is strictly smaller. Example: counts 50 and 20 pick T1's iterator, while counts 20 and 20
     // keep T0's.
     var iterator = new ComponentBlockIterator(_t0);
     // count only carries the running minimum for the comparisons below and is not passed on.
     int count = _t0->Count;
     
     if (_t1->Count < count) { iterator = new ComponentBlockIterator(_t1); count = _t1->Count; }
     
     // Only the chosen iterator goes to the state; the other buffer is consulted per entity in
     // NextUnsafe, not scanned.
     this._state = new ComponentFilterState(f, with, any, without, iterator);
   }
   
   
   
   /// <summary>
   /// Copying wrapper over NextUnsafe: each component is dereferenced into its out value, so edits
   /// to component0 or component1 do not reach the frame; use NextUnsafe to change components in
   /// place.
   /// </summary>
   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   public unsafe bool Next(out EntityRef entity, out T0 component0, out T1 component1)
   {
     T0* component0_ptr;
     T1* component1_ptr;

     if (NextUnsafe(out entity, out component0_ptr, out component1_ptr)) {
       
      // Dereferencing copies the whole T0 as it is in its block slot at this moment.
      component0 = *component0_ptr;
      
      component1 = *component1_ptr;
      
       return true;
     }
     
     // Once the state runs out, every out gets default, because C# requires out parameters to be
     // assigned on every return path.
     component0 = default;
     
     component1 = default;
     
     return false;
   }
   
   /// <summary>
   /// Returns pointers straight into the component blocks, so writes through them change the stored
   /// data. Once the state yields no further entity, it returns false with a default entity and
   /// null pointers.
   /// </summary>
   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   public unsafe bool NextUnsafe(out EntityRef entity, 
                                           out T0* component0,
                                           out T1* component1)
   {
     if (_state.NextUnsafe(out entity)) {
       
       // Sparse lookup: entity.Index selects the slot holding T0's dense index. No presence check
       // is made here, so the entity is expected to hold T0.
       int denseIndex_T0 = _t0->_sparse[entity.Index];
       // The dense index splits into a block and a slot: block = dense / capacity, byte offset =
       // sizeof(T0) * (dense % capacity). Example: capacity 64, dense 130 and sizeof(T0) 16 give
       // block 2, slot 2, offset 32 from that block's PackedData.
       component0 = (T0*)(_t0->_blocksList[denseIndex_T0 / _t0->_blockCapacity].PackedData + sizeof(T0) * (denseIndex_T0 % _t0->_blockCapacity));
       
       int denseIndex_T1 = _t1->_sparse[entity.Index];
       // Same lookup on T1's own buffer, using its own dense index and block capacity, which may
       // differ from T0's.
       component1 = (T1*)(_t1->_blocksList[denseIndex_T1 / _t1->_blockCapacity].PackedData + sizeof(T1) * (denseIndex_T1 % _t1->_blockCapacity));
       
       return true;
     }
     
    // The pointers come back null here, so callers must test the return value before
    // dereferencing.
    entity = default;
    
    component0 = default;
    
    component1 = default;
    
    return false;
   }
  }
  
  /// <summary>
  /// Three-type variant: same steps as the two-type filter with one more buffer, _t2, in both the
  /// driver choice and the per-entity lookups.
  /// </summary>
  public ref struct ComponentFilter<T0, T1, T2>
    where T0 : unmanaged, IComponent
    where T1 : unmanaged, IComponent
    where T2 : unmanaged, IComponent
  {
   /// <summary>
   /// Same role as in every arity: entity source and storage for the inverted culling flag.
   /// </summary>
   private ComponentFilterState _state;
   private readonly unsafe ComponentDataBuffer* _t0;
   private readonly unsafe ComponentDataBuffer* _t1;
   /// <summary>
   /// Buffer for T2, read by the third sparse lookup in NextUnsafe.
   /// </summary>
   private readonly unsafe ComponentDataBuffer* _t2;
   
   
   
   /// <summary>
   /// Inverted storage: UseCulling true is kept as _cullingSuccess false.
   /// </summary>
   public bool UseCulling { 
     readonly get=>!_state._cullingSuccess; 
     set=> _state._cullingSuccess = !value; 
   }
   
   /// <summary>
   /// Parameters as in the two-type filter; this constructor does not add T0, T1 or T2 to any of
   /// the three sets.
   /// </summary>
   internal unsafe ComponentFilter(FrameBase f, ComponentSet with, ComponentSet any, ComponentSet without)
   {
     this._t0 = f.GetDataBuffer<T0>();
     this._t1 = f.GetDataBuffer<T1>();
     this._t2 = f.GetDataBuffer<T2>();
     
     // Running-minimum example: with counts 40, 15 and 30, T1 replaces T0 at 15, T2's 30 fails the
     // test, and T1's iterator drives the state.
     var iterator = new ComponentBlockIterator(_t0);
     int count = _t0->Count;
     
     if (_t1->Count < count) { iterator = new ComponentBlockIterator(_t1); count = _t1->Count; }
     
     if (_t2->Count < count) { iterator = new ComponentBlockIterator(_t2); count = _t2->Count; }
     
     // The state gets the smallest of the three buffers' iterators, picked by the checks above.
     this._state = new ComponentFilterState(f, with, any, without, iterator);
   }
   
   
   
   /// <summary>
   /// Copies three values out after NextUnsafe succeeds; on failure all three are default.
   /// </summary>
   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   public unsafe bool Next(out EntityRef entity, out T0 component0, out T1 component1, out T2 component2)
   {
     T0* component0_ptr;
     T1* component1_ptr;
     T2* component2_ptr;

     if (NextUnsafe(out entity, out component0_ptr, out component1_ptr, out component2_ptr)) {
       
      // Each dereference copies one value, so the three copies are taken in order T0, T1, T2
      // within the same call.
      component0 = *component0_ptr;
      
      component1 = *component1_ptr;
      
      component2 = *component2_ptr;
      
       return true;
     }
     
     component0 = default;
     
     component1 = default;
     
     component2 = default;
     
     return false;
   }
   
   /// <summary>
   /// Pointer variant with three outs; the pointers refer into block memory and point at components
   /// of the same entity.
   /// </summary>
   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   public unsafe bool NextUnsafe(out EntityRef entity, 
                                           out T0* component0,
                                           out T1* component1,
                                           out T2* component2)
   {
     // A single call advances the state; all three lookups below use this one entity.Index.
     if (_state.NextUnsafe(out entity)) {
       
       int denseIndex_T0 = _t0->_sparse[entity.Index];
       // Example: capacity 128 and dense 5 give block 0, slot 5, offset 5 * sizeof(T0).
       component0 = (T0*)(_t0->_blocksList[denseIndex_T0 / _t0->_blockCapacity].PackedData + sizeof(T0) * (denseIndex_T0 % _t0->_blockCapacity));
       
       int denseIndex_T1 = _t1->_sparse[entity.Index];
       component1 = (T1*)(_t1->_blocksList[denseIndex_T1 / _t1->_blockCapacity].PackedData + sizeof(T1) * (denseIndex_T1 % _t1->_blockCapacity));
       
       int denseIndex_T2 = _t2->_sparse[entity.Index];
       // Each buffer uses its own block list and capacity; taking T2's dense index with another
       // buffer's capacity would address a different slot.
       component2 = (T2*)(_t2->_blocksList[denseIndex_T2 / _t2->_blockCapacity].PackedData + sizeof(T2) * (denseIndex_T2 % _t2->_blockCapacity));
       
       return true;
     }
     
    // All outs default: entity default and null pointers.
    entity = default;
    
    component0 = default;
    
    component1 = default;
    
    component2 = default;
    
    return false;
   }
  }
  
  /// <summary>
  /// Four-type variant of the same filter.
  /// </summary>
  public ref struct ComponentFilter<T0, T1, T2, T3>
    where T0 : unmanaged, IComponent
    where T1 : unmanaged, IComponent
    where T2 : unmanaged, IComponent
    where T3 : unmanaged, IComponent
  {
   /// <summary>
   /// Same entity source and culling storage as the other arities.
   /// </summary>
   private ComponentFilterState _state;
   private readonly unsafe ComponentDataBuffer* _t0;
   private readonly unsafe ComponentDataBuffer* _t1;
   private readonly unsafe ComponentDataBuffer* _t2;
   /// <summary>
   /// Buffer for T3, used by the fourth lookup in NextUnsafe.
   /// </summary>
   private readonly unsafe ComponentDataBuffer* _t3;
   
   
   
   /// <summary>
   /// Inverted flag: the getter returns the negation of _cullingSuccess.
   /// </summary>
   public bool UseCulling { 
     readonly get=>!_state._cullingSuccess; 
     set=> _state._cullingSuccess = !value; 
   }
   
   internal unsafe ComponentFilter(FrameBase f, ComponentSet with, ComponentSet any, ComponentSet without)
   {
     this._t0 = f.GetDataBuffer<T0>();
     this._t1 = f.GetDataBuffer<T1>();
     this._t2 = f.GetDataBuffer<T2>();
     this._t3 = f.GetDataBuffer<T3>();
     
     // Ties go to the earliest type: counts 10, 10, 8 and 8 pick T2, because T3's 8 is not
     // strictly smaller than the current 8.
     var iterator = new ComponentBlockIterator(_t0);
     int count = _t0->Count;
     
     if (_t1->Count < count) { iterator = new ComponentBlockIterator(_t1); count = _t1->Count; }
     
     if (_t2->Count < count) { iterator = new ComponentBlockIterator(_t2); count = _t2->Count; }
     
     // Last comparison; after it, count equals the smallest of the four Counts.
     if (_t3->Count < count) { iterator = new ComponentBlockIterator(_t3); count = _t3->Count; }
     
     // The iterator passed here is the one left after the last strictly-smaller swap.
     this._state = new ComponentFilterState(f, with, any, without, iterator);
   }
   
   
   
   /// <summary>
   /// Value-copying wrapper over the four-pointer NextUnsafe.
   /// </summary>
   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   public unsafe bool Next(out EntityRef entity, out T0 component0, out T1 component1, out T2 component2, out T3 component3)
   {
     T0* component0_ptr;
     T1* component1_ptr;
     T2* component2_ptr;
     T3* component3_ptr;

     // The pointer locals are assigned only by NextUnsafe; they are dereferenced only when it
     // returns true.
     if (NextUnsafe(out entity, out component0_ptr, out component1_ptr, out component2_ptr, out component3_ptr)) {
       
      component0 = *component0_ptr;
      
      component1 = *component1_ptr;
      
      component2 = *component2_ptr;
      
      component3 = *component3_ptr;
      
       return true;
     }
     
     // Every value out is reset to default on the false path.
     component0 = default;
     
     component1 = default;
     
     component2 = default;
     
     component3 = default;
     
     return false;
   }
   
   /// <summary>
   /// Four pointers into block memory for one entity, filled in the order T0 to T3.
   /// </summary>
   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   public unsafe bool NextUnsafe(out EntityRef entity, 
                                           out T0* component0,
                                           out T1* component1,
                                           out T2* component2,
                                           out T3* component3)
   {
     // A false result from the state ends iteration and skips every lookup below.
     if (_state.NextUnsafe(out entity)) {
       
       int denseIndex_T0 = _t0->_sparse[entity.Index];
       // Boundary example: capacity 32 and dense 64 give block 2, slot 0, so the pointer is the
       // very start of that block's PackedData.
       component0 = (T0*)(_t0->_blocksList[denseIndex_T0 / _t0->_blockCapacity].PackedData + sizeof(T0) * (denseIndex_T0 % _t0->_blockCapacity));
       
       int denseIndex_T1 = _t1->_sparse[entity.Index];
       component1 = (T1*)(_t1->_blocksList[denseIndex_T1 / _t1->_blockCapacity].PackedData + sizeof(T1) * (denseIndex_T1 % _t1->_blockCapacity));
       
       int denseIndex_T2 = _t2->_sparse[entity.Index];
       component2 = (T2*)(_t2->_blocksList[denseIndex_T2 / _t2->_blockCapacity].PackedData + sizeof(T2) * (denseIndex_T2 % _t2->_blockCapacity));
       
       int denseIndex_T3 = _t3->_sparse[entity.Index];
       // Fourth lookup, using T3's sparse table and block layout only.
       component3 = (T3*)(_t3->_blocksList[denseIndex_T3 / _t3->_blockCapacity].PackedData + sizeof(T3) * (denseIndex_T3 % _t3->_blockCapacity));
       
       return true;
     }
     
    // Default entity and null pointers once the state is exhausted.
    entity = default;
    
    component0 = default;
    
    component1 = default;
    
    component2 = default;
    
    component3 = default;
    
    return false;
   }
  }
  
  /// <summary>
  /// Five-type variant of the same filter.
  /// </summary>
  public ref struct ComponentFilter<T0, T1, T2, T3, T4>
    where T0 : unmanaged, IComponent
    where T1 : unmanaged, IComponent
    where T2 : unmanaged, IComponent
    where T3 : unmanaged, IComponent
    where T4 : unmanaged, IComponent
  {
   /// <summary>
   /// Entity source and culling storage, as in the other arities.
   /// </summary>
   private ComponentFilterState _state;
   private readonly unsafe ComponentDataBuffer* _t0;
   private readonly unsafe ComponentDataBuffer* _t1;
   private readonly unsafe ComponentDataBuffer* _t2;
   private readonly unsafe ComponentDataBuffer* _t3;
   /// <summary>
   /// Buffer for T4, used by the fifth lookup.
   /// </summary>
   private readonly unsafe ComponentDataBuffer* _t4;
   
   
   
   /// <summary>
   /// Inverted culling flag, same mapping as the other arities.
   /// </summary>
   public bool UseCulling { 
     readonly get=>!_state._cullingSuccess; 
     set=> _state._cullingSuccess = !value; 
   }
   
   /// <summary>
   /// Fetches five buffers, then chooses the driver among them.
   /// </summary>
   internal unsafe ComponentFilter(FrameBase f, ComponentSet with, ComponentSet any, ComponentSet without)
   {
     this._t0 = f.GetDataBuffer<T0>();
     this._t1 = f.GetDataBuffer<T1>();
     this._t2 = f.GetDataBuffer<T2>();
     this._t3 = f.GetDataBuffer<T3>();
     this._t4 = f.GetDataBuffer<T4>();
     
     // A buffer with Count 0 becomes the driver unless an earlier buffer also has 0, so the state
     // starts from an iterator over an empty buffer.
     var iterator = new ComponentBlockIterator(_t0);
     int count = _t0->Count;
     
     if (_t1->Count < count) { iterator = new ComponentBlockIterator(_t1); count = _t1->Count; }
     
     if (_t2->Count < count) { iterator = new ComponentBlockIterator(_t2); count = _t2->Count; }
     
     if (_t3->Count < count) { iterator = new ComponentBlockIterator(_t3); count = _t3->Count; }
     
     // Final check among five; for counts 9, 7, 7, 3, 3, T3 drives, as the last 3 is not strictly
     // smaller.
     if (_t4->Count < count) { iterator = new ComponentBlockIterator(_t4); count = _t4->Count; }
     
     // Hands the chosen iterator and the three sets to the state.
     this._state = new ComponentFilterState(f, with, any, without, iterator);
   }
   
   
   
   /// <summary>
   /// Copies five values out when NextUnsafe succeeds.
   /// </summary>
   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   public unsafe bool Next(out EntityRef entity, out T0 component0, out T1 component1, out T2 component2, out T3 component3, out T4 component4)
   {
     T0* component0_ptr;
     T1* component1_ptr;
     T2* component2_ptr;
     T3* component3_ptr;
     T4* component4_ptr;

     // The entity out comes straight from NextUnsafe, on success and on failure alike.
     if (NextUnsafe(out entity, out component0_ptr, out component1_ptr, out component2_ptr, out component3_ptr, out component4_ptr)) {
       
      component0 = *component0_ptr;
      
      component1 = *component1_ptr;
      
      component2 = *component2_ptr;
      
      component3 = *component3_ptr;
      
      component4 = *component4_ptr;
      
       return true;
     }
     
     // False path: each value out is default.
     component0 = default;
     
     component1 = default;
     
     component2 = default;
     
     component3 = default;
     
     component4 = default;
     
     return false;
   }
   
   /// <summary>
   /// Five pointers into the blocks for the current entity; writing through them updates the stored
   /// components.
   /// </summary>
   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   public unsafe bool NextUnsafe(out EntityRef entity, 
                                           out T0* component0,
                                           out T1* component1,
                                           out T2* component2,
                                           out T3* component3,
                                           out T4* component4)
   {
     // Advances the state once per call; no lookup happens if it returns false.
     if (_state.NextUnsafe(out entity)) {
       
       int denseIndex_T0 = _t0->_sparse[entity.Index];
       // Example: capacity 16 and dense 33 give block 2, slot 1, offset sizeof(T0).
       component0 = (T0*)(_t0->_blocksList[denseIndex_T0 / _t0->_blockCapacity].PackedData + sizeof(T0) * (denseIndex_T0 % _t0->_blockCapacity));
       
       int denseIndex_T1 = _t1->_sparse[entity.Index];
       component1 = (T1*)(_t1->_blocksList[denseIndex_T1 / _t1->_blockCapacity].PackedData + sizeof(T1) * (denseIndex_T1 % _t1->_blockCapacity));
       
       int denseIndex_T2 = _t2->_sparse[entity.Index];
       component2 = (T2*)(_t2->_blocksList[denseIndex_T2 / _t2->_blockCapacity].PackedData + sizeof(T2) * (denseIndex_T2 % _t2->_blockCapacity));
       
       int denseIndex_T3 = _t3->_sparse[entity.Index];
       component3 = (T3*)(_t3->_blocksList[denseIndex_T3 / _t3->_blockCapacity].PackedData + sizeof(T3) * (denseIndex_T3 % _t3->_blockCapacity));
       
       int denseIndex_T4 = _t4->_sparse[entity.Index];
       // Fifth lookup with T4's own sparse table and capacity.
       component4 = (T4*)(_t4->_blocksList[denseIndex_T4 / _t4->_blockCapacity].PackedData + sizeof(T4) * (denseIndex_T4 % _t4->_blockCapacity));
       
       return true;
     }
     
    // Default entity and null pointers on exhaustion.
    entity = default;
    
    component0 = default;
    
    component1 = default;
    
    component2 = default;
    
    component3 = default;
    
    component4 = default;
    
    return false;
   }
  }
  
  /// <summary>
  /// Six-type variant of the same filter.
  /// </summary>
  public ref struct ComponentFilter<T0, T1, T2, T3, T4, T5>
    where T0 : unmanaged, IComponent
    where T1 : unmanaged, IComponent
    where T2 : unmanaged, IComponent
    where T3 : unmanaged, IComponent
    where T4 : unmanaged, IComponent
    where T5 : unmanaged, IComponent
  {
   /// <summary>
   /// Entity source and culling storage, as in the other arities.
   /// </summary>
   private ComponentFilterState _state;
   private readonly unsafe ComponentDataBuffer* _t0;
   private readonly unsafe ComponentDataBuffer* _t1;
   private readonly unsafe ComponentDataBuffer* _t2;
   private readonly unsafe ComponentDataBuffer* _t3;
   private readonly unsafe ComponentDataBuffer* _t4;
   /// <summary>
   /// Buffer for T5, used by the sixth lookup.
   /// </summary>
   private readonly unsafe ComponentDataBuffer* _t5;
   
   
   
   /// <summary>
   /// Inverted flag, same mapping as the other arities.
   /// </summary>
   public bool UseCulling { 
     readonly get=>!_state._cullingSuccess; 
     set=> _state._cullingSuccess = !value; 
   }
   
   /// <summary>
   /// Six buffer fetches, then five comparisons to choose the driver.
   /// </summary>
   internal unsafe ComponentFilter(FrameBase f, ComponentSet with, ComponentSet any, ComponentSet without)
   {
     this._t0 = f.GetDataBuffer<T0>();
     this._t1 = f.GetDataBuffer<T1>();
     this._t2 = f.GetDataBuffer<T2>();
     this._t3 = f.GetDataBuffer<T3>();
     this._t4 = f.GetDataBuffer<T4>();
     this._t5 = f.GetDataBuffer<T5>();
     
     // Only T0's iterator is built unconditionally; each later one is built only when its buffer
     // wins a comparison.
     var iterator = new ComponentBlockIterator(_t0);
     int count = _t0->Count;
     
     if (_t1->Count < count) { iterator = new ComponentBlockIterator(_t1); count = _t1->Count; }
     
     if (_t2->Count < count) { iterator = new ComponentBlockIterator(_t2); count = _t2->Count; }
     
     if (_t3->Count < count) { iterator = new ComponentBlockIterator(_t3); count = _t3->Count; }
     
     if (_t4->Count < count) { iterator = new ComponentBlockIterator(_t4); count = _t4->Count; }
     
     // Last comparison; if T5 has the strictly smallest Count, it drives.
     if (_t5->Count < count) { iterator = new ComponentBlockIterator(_t5); count = _t5->Count; }
     
     // The state is built last, after the driver is settled.
     this._state = new ComponentFilterState(f, with, any, without, iterator);
   }
   
   
   
   /// <summary>
   /// Copies six values out when NextUnsafe succeeds.
   /// </summary>
   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   public unsafe bool Next(out EntityRef entity, out T0 component0, out T1 component1, out T2 component2, out T3 component3, out T4 component4, out T5 component5)
   {
     T0* component0_ptr;
     T1* component1_ptr;
     T2* component2_ptr;
     T3* component3_ptr;
     T4* component4_ptr;
     T5* component5_ptr;

     // A true result guarantees that all six pointer locals hold pointers into the blocks.
     if (NextUnsafe(out entity, out component0_ptr, out component1_ptr, out component2_ptr, out component3_ptr, out component4_ptr, out component5_ptr)) {
       
      component0 = *component0_ptr;
      
      component1 = *component1_ptr;
      
      component2 = *component2_ptr;
      
      component3 = *component3_ptr;
      
      component4 = *component4_ptr;
      
      component5 = *component5_ptr;
      
       return true;
     }
     
     // False path: each of the six value outs is default.
     component0 = default;
     
     component1 = default;
     
     component2 = default;
     
     component3 = default;
     
     component4 = default;
     
     component5 = default;
     
     return false;
   }
   
   /// <summary>
   /// Six block pointers for one entity, valid while the buffers stay in place.
   /// </summary>
   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   public unsafe bool NextUnsafe(out EntityRef entity, 
                                           out T0* component0,
                                           out T1* component1,
                                           out T2* component2,
                                           out T3* component3,
                                           out T4* component4,
                                           out T5* component5)
   {
     // One state advance for all six lookups.
     if (_state.NextUnsafe(out entity)) {
       
       int denseIndex_T0 = _t0->_sparse[entity.Index];
       component0 = (T0*)(_t0->_blocksList[denseIndex_T0 / _t0->_blockCapacity].PackedData + sizeof(T0) * (denseIndex_T0 % _t0->_blockCapacity));
       
       int denseIndex_T1 = _t1->_sparse[entity.Index];
       component1 = (T1*)(_t1->_blocksList[denseIndex_T1 / _t1->_blockCapacity].PackedData + sizeof(T1) * (denseIndex_T1 % _t1->_blockCapacity));
       
       int denseIndex_T2 = _t2->_sparse[entity.Index];
       component2 = (T2*)(_t2->_blocksList[denseIndex_T2 / _t2->_blockCapacity].PackedData + sizeof(T2) * (denseIndex_T2 % _t2->_blockCapacity));
       
       int denseIndex_T3 = _t3->_sparse[entity.Index];
       component3 = (T3*)(_t3->_blocksList[denseIndex_T3 / _t3->_blockCapacity].PackedData + sizeof(T3) * (denseIndex_T3 % _t3->_blockCapacity));
       
       int denseIndex_T4 = _t4->_sparse[entity.Index];
       component4 = (T4*)(_t4->_blocksList[denseIndex_T4 / _t4->_blockCapacity].PackedData + sizeof(T4) * (denseIndex_T4 % _t4->_blockCapacity));
       
       int denseIndex_T5 = _t5->_sparse[entity.Index];
       // Block and slot come from T5's own capacity: with capacity 8 and dense 19, block 2, slot
       // 3, offset 3 * sizeof(T5).
       component5 = (T5*)(_t5->_blocksList[denseIndex_T5 / _t5->_blockCapacity].PackedData + sizeof(T5) * (denseIndex_T5 % _t5->_blockCapacity));
       
       return true;
     }
     
    // Null pointers on exhaustion.
    entity = default;
    
    component0 = default;
    
    component1 = default;
    
    component2 = default;
    
    component3 = default;
    
    component4 = default;
    
    component5 = default;
    
    return false;
   }
  }
  
  /// <summary>
  /// Seven-type variant of the same filter.
  /// </summary>
  public ref struct ComponentFilter<T0, T1, T2, T3, T4, T5, T6>
    where T0 : unmanaged, IComponent
    where T1 : unmanaged, IComponent
    where T2 : unmanaged, IComponent
    where T3 : unmanaged, IComponent
    where T4 : unmanaged, IComponent
    where T5 : unmanaged, IComponent
    where T6 : unmanaged, IComponent
  {
   /// <summary>
   /// Entity source and culling storage, as in the other arities.
   /// </summary>
   private ComponentFilterState _state;
   private readonly unsafe ComponentDataBuffer* _t0;
   private readonly unsafe ComponentDataBuffer* _t1;
   private readonly unsafe ComponentDataBuffer* _t2;
   private readonly unsafe ComponentDataBuffer* _t3;
   private readonly unsafe ComponentDataBuffer* _t4;
   private readonly unsafe ComponentDataBuffer* _t5;
   /// <summary>
   /// Buffer for T6, used by the seventh lookup.
   /// </summary>
   private readonly unsafe ComponentDataBuffer* _t6;
   
   
   
   /// <summary>
   /// Inverted flag, same mapping as the other arities.
   /// </summary>
   public bool UseCulling { 
     readonly get=>!_state._cullingSuccess; 
     set=> _state._cullingSuccess = !value; 
   }
   
   /// <summary>
   /// Seven buffer fetches, then six comparisons to choose the driver.
   /// </summary>
   internal unsafe ComponentFilter(FrameBase f, ComponentSet with, ComponentSet any, ComponentSet without)
   {
     this._t0 = f.GetDataBuffer<T0>();
     this._t1 = f.GetDataBuffer<T1>();
     this._t2 = f.GetDataBuffer<T2>();
     this._t3 = f.GetDataBuffer<T3>();
     this._t4 = f.GetDataBuffer<T4>();
     this._t5 = f.GetDataBuffer<T5>();
     this._t6 = f.GetDataBuffer<T6>();
     
     // Starts with T0 as the driver; the checks below keep the first buffer with the smallest
     // Count.
     var iterator = new ComponentBlockIterator(_t0);
     int count = _t0->Count;
     
     if (_t1->Count < count) { iterator = new ComponentBlockIterator(_t1); count = _t1->Count; }
     
     if (_t2->Count < count) { iterator = new ComponentBlockIterator(_t2); count = _t2->Count; }
     
     if (_t3->Count < count) { iterator = new ComponentBlockIterator(_t3); count = _t3->Count; }
     
     if (_t4->Count < count) { iterator = new ComponentBlockIterator(_t4); count = _t4->Count; }
     
     if (_t5->Count < count) { iterator = new ComponentBlockIterator(_t5); count = _t5->Count; }
     
     // Last of six comparisons among seven buffers.
     if (_t6->Count < count) { iterator = new ComponentBlockIterator(_t6); count = _t6->Count; }
     
     // Builds the state from the chosen iterator and the three sets.
     this._state = new ComponentFilterState(f, with, any, without, iterator);
   }
   
   
   
   /// <summary>
   /// Copies seven values out when NextUnsafe succeeds.
   /// </summary>
   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   public unsafe bool Next(out EntityRef entity, out T0 component0, out T1 component1, out T2 component2, out T3 component3, out T4 component4, out T5 component5, out T6 component6)
   {
     T0* component0_ptr;
     T1* component1_ptr;
     T2* component2_ptr;
     T3* component3_ptr;
     T4* component4_ptr;
     T5* component5_ptr;
     T6* component6_ptr;

     // Pointer locals are dereferenced only after a true result.
     if (NextUnsafe(out entity, out component0_ptr, out component1_ptr, out component2_ptr, out component3_ptr, out component4_ptr, out component5_ptr, out component6_ptr)) {
       
      component0 = *component0_ptr;
      
      component1 = *component1_ptr;
      
      component2 = *component2_ptr;
      
      component3 = *component3_ptr;
      
      component4 = *component4_ptr;
      
      component5 = *component5_ptr;
      
      component6 = *component6_ptr;
      
       return true;
     }
     
     // False path: each value out is default.
     component0 = default;
     
     component1 = default;
     
     component2 = default;
     
     component3 = default;
     
     component4 = default;
     
     component5 = default;
     
     component6 = default;
     
     return false;
   }
   
   /// <summary>
   /// Seven block pointers for the current entity, in order T0 to T6.
   /// </summary>
   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   public unsafe bool NextUnsafe(out EntityRef entity, 
                                           out T0* component0,
                                           out T1* component1,
                                           out T2* component2,
                                           out T3* component3,
                                           out T4* component4,
                                           out T5* component5,
                                           out T6* component6)
   {
     // Single state advance for all seven lookups.
     if (_state.NextUnsafe(out entity)) {
       
       int denseIndex_T0 = _t0->_sparse[entity.Index];
       component0 = (T0*)(_t0->_blocksList[denseIndex_T0 / _t0->_blockCapacity].PackedData + sizeof(T0) * (denseIndex_T0 % _t0->_blockCapacity));
       
       int denseIndex_T1 = _t1->_sparse[entity.Index];
       component1 = (T1*)(_t1->_blocksList[denseIndex_T1 / _t1->_blockCapacity].PackedData + sizeof(T1) * (denseIndex_T1 % _t1->_blockCapacity));
       
       int denseIndex_T2 = _t2->_sparse[entity.Index];
       component2 = (T2*)(_t2->_blocksList[denseIndex_T2 / _t2->_blockCapacity].PackedData + sizeof(T2) * (denseIndex_T2 % _t2->_blockCapacity));
       
       int denseIndex_T3 = _t3->_sparse[entity.Index];
       component3 = (T3*)(_t3->_blocksList[denseIndex_T3 / _t3->_blockCapacity].PackedData + sizeof(T3) * (denseIndex_T3 % _t3->_blockCapacity));
       
       int denseIndex_T4 = _t4->_sparse[entity.Index];
       component4 = (T4*)(_t4->_blocksList[denseIndex_T4 / _t4->_blockCapacity].PackedData + sizeof(T4) * (denseIndex_T4 % _t4->_blockCapacity));
       
       int denseIndex_T5 = _t5->_sparse[entity.Index];
       component5 = (T5*)(_t5->_blocksList[denseIndex_T5 / _t5->_blockCapacity].PackedData + sizeof(T5) * (denseIndex_T5 % _t5->_blockCapacity));
       
       int denseIndex_T6 = _t6->_sparse[entity.Index];
       // Seventh lookup, using T6's sparse table and capacity.
       component6 = (T6*)(_t6->_blocksList[denseIndex_T6 / _t6->_blockCapacity].PackedData + sizeof(T6) * (denseIndex_T6 % _t6->_blockCapacity));
       
       return true;
     }
     
    // Default entity and null pointers on exhaustion.
    entity = default;
    
    component0 = default;
    
    component1 = default;
    
    component2 = default;
    
    component3 = default;
    
    component4 = default;
    
    component5 = default;
    
    component6 = default;
    
    return false;
   }
  }
  
  /// <summary>
  /// Eight-type variant, the largest here: eight buffer fetches and seven comparisons at
  /// construction, and eight sparse lookups per matched entity.
  /// </summary>
  public ref struct ComponentFilter<T0, T1, T2, T3, T4, T5, T6, T7>
    where T0 : unmanaged, IComponent
    where T1 : unmanaged, IComponent
    where T2 : unmanaged, IComponent
    where T3 : unmanaged, IComponent
    where T4 : unmanaged, IComponent
    where T5 : unmanaged, IComponent
    where T6 : unmanaged, IComponent
    where T7 : unmanaged, IComponent
  {
   /// <summary>
   /// Entity source and culling storage, as in the other arities.
   /// </summary>
   private ComponentFilterState _state;
   private readonly unsafe ComponentDataBuffer* _t0;
   private readonly unsafe ComponentDataBuffer* _t1;
   private readonly unsafe ComponentDataBuffer* _t2;
   private readonly unsafe ComponentDataBuffer* _t3;
   private readonly unsafe ComponentDataBuffer* _t4;
   private readonly unsafe ComponentDataBuffer* _t5;
   private readonly unsafe ComponentDataBuffer* _t6;
   /// <summary>
   /// Buffer for T7, used by the last lookup.
   /// </summary>
   private readonly unsafe ComponentDataBuffer* _t7;
   
   
   
   /// <summary>
   /// Inverted flag, same mapping as the other arities.
   /// </summary>
   public bool UseCulling { 
     readonly get=>!_state._cullingSuccess; 
     set=> _state._cullingSuccess = !value; 
   }
   
   /// <summary>
   /// Fetches all eight buffers before choosing the driver.
   /// </summary>
   internal unsafe ComponentFilter(FrameBase f, ComponentSet with, ComponentSet any, ComponentSet without)
   {
     this._t0 = f.GetDataBuffer<T0>();
     this._t1 = f.GetDataBuffer<T1>();
     this._t2 = f.GetDataBuffer<T2>();
     this._t3 = f.GetDataBuffer<T3>();
     this._t4 = f.GetDataBuffer<T4>();
     this._t5 = f.GetDataBuffer<T5>();
     this._t6 = f.GetDataBuffer<T6>();
     this._t7 = f.GetDataBuffer<T7>();
     
     // T0 is the first candidate; seven strictly-smaller checks follow.
     var iterator = new ComponentBlockIterator(_t0);
     int count = _t0->Count;
     
     if (_t1->Count < count) { iterator = new ComponentBlockIterator(_t1); count = _t1->Count; }
     
     if (_t2->Count < count) { iterator = new ComponentBlockIterator(_t2); count = _t2->Count; }
     
     if (_t3->Count < count) { iterator = new ComponentBlockIterator(_t3); count = _t3->Count; }
     
     if (_t4->Count < count) { iterator = new ComponentBlockIterator(_t4); count = _t4->Count; }
     
     if (_t5->Count < count) { iterator = new ComponentBlockIterator(_t5); count = _t5->Count; }
     
     if (_t6->Count < count) { iterator = new ComponentBlockIterator(_t6); count = _t6->Count; }
     
     // Final check: for counts 5, 5, 5, 5, 5, 5, 5, 4 only this one swaps, and T7 drives.
     if (_t7->Count < count) { iterator = new ComponentBlockIterator(_t7); count = _t7->Count; }
     
     // Passes the winning iterator and the sets to the state.
     this._state = new ComponentFilterState(f, with, any, without, iterator);
   }
   
   
   
   /// <summary>
   /// Copies eight values out when NextUnsafe succeeds.
   /// </summary>
   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   public unsafe bool Next(out EntityRef entity, out T0 component0, out T1 component1, out T2 component2, out T3 component3, out T4 component4, out T5 component5, out T6 component6, out T7 component7)
   {
     T0* component0_ptr;
     T1* component1_ptr;
     T2* component2_ptr;
     T3* component3_ptr;
     T4* component4_ptr;
     T5* component5_ptr;
     T6* component6_ptr;
     T7* component7_ptr;

     // Delegates to the eight-pointer NextUnsafe and copies only on success.
     if (NextUnsafe(out entity, out component0_ptr, out component1_ptr, out component2_ptr, out component3_ptr, out component4_ptr, out component5_ptr, out component6_ptr, out component7_ptr)) {
       
      component0 = *component0_ptr;
      
      component1 = *component1_ptr;
      
      component2 = *component2_ptr;
      
      component3 = *component3_ptr;
      
      component4 = *component4_ptr;
      
      component5 = *component5_ptr;
      
      component6 = *component6_ptr;
      
      component7 = *component7_ptr;
      
       return true;
     }
     
     // False path: each value out is default.
     component0 = default;
     
     component1 = default;
     
     component2 = default;
     
     component3 = default;
     
     component4 = default;
     
     component5 = default;
     
     component6 = default;
     
     component7 = default;
     
     return false;
   }
   
   /// <summary>
   /// Eight pointers into block memory for one entity; writes through them change the frame data.
   /// </summary>
   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   public unsafe bool NextUnsafe(out EntityRef entity, 
                                           out T0* component0,
                                           out T1* component1,
                                           out T2* component2,
                                           out T3* component3,
                                           out T4* component4,
                                           out T5* component5,
                                           out T6* component6,
                                           out T7* component7)
   {
     // One state advance for all eight lookups.
     if (_state.NextUnsafe(out entity)) {
       
       int denseIndex_T0 = _t0->_sparse[entity.Index];
       component0 = (T0*)(_t0->_blocksList[denseIndex_T0 / _t0->_blockCapacity].PackedData + sizeof(T0) * (denseIndex_T0 % _t0->_blockCapacity));
       
       int denseIndex_T1 = _t1->_sparse[entity.Index];
       component1 = (T1*)(_t1->_blocksList[denseIndex_T1 / _t1->_blockCapacity].PackedData + sizeof(T1) * (denseIndex_T1 % _t1->_blockCapacity));
       
       int denseIndex_T2 = _t2->_sparse[entity.Index];
       component2 = (T2*)(_t2->_blocksList[denseIndex_T2 / _t2->_blockCapacity].PackedData + sizeof(T2) * (denseIndex_T2 % _t2->_blockCapacity));
       
       int denseIndex_T3 = _t3->_sparse[entity.Index];
       component3 = (T3*)(_t3->_blocksList[denseIndex_T3 / _t3->_blockCapacity].PackedData + sizeof(T3) * (denseIndex_T3 % _t3->_blockCapacity));
       
       int denseIndex_T4 = _t4->_sparse[entity.Index];
       component4 = (T4*)(_t4->_blocksList[denseIndex_T4 / _t4->_blockCapacity].PackedData + sizeof(T4) * (denseIndex_T4 % _t4->_blockCapacity));
       
       int denseIndex_T5 = _t5->_sparse[entity.Index];
       component5 = (T5*)(_t5->_blocksList[denseIndex_T5 / _t5->_blockCapacity].PackedData + sizeof(T5) * (denseIndex_T5 % _t5->_blockCapacity));
       
       int denseIndex_T6 = _t6->_sparse[entity.Index];
       component6 = (T6*)(_t6->_blocksList[denseIndex_T6 / _t6->_blockCapacity].PackedData + sizeof(T6) * (denseIndex_T6 % _t6->_blockCapacity));
       
       int denseIndex_T7 = _t7->_sparse[entity.Index];
       // Last lookup: T7's dense index split by T7's capacity, for example capacity 4 and dense 10
       // give block 2, slot 2.
       component7 = (T7*)(_t7->_blocksList[denseIndex_T7 / _t7->_blockCapacity].PackedData + sizeof(T7) * (denseIndex_T7 % _t7->_blockCapacity));
       
       return true;
     }
     
    // Default entity and null pointers on exhaustion.
    entity = default;
    
    component0 = default;
    
    component1 = default;
    
    component2 = default;
    
    component3 = default;
    
    component4 = default;
    
    component5 = default;
    
    component6 = default;
    
    component7 = default;
    
    return false;
   }
  }
}
