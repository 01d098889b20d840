/*
 * Provides two serializable selectors, both marked obsolete, that store component type name hashes
 * and resolve them lazily into runtime data: a ComponentSet for a list of hashes, or a single
 * component index for one hash.
 */
using System;

#pragma warning disable 0618 // ignore obsolete warning

namespace Quantum
{
  [Serializable]
  [Obsolete("Use " + nameof(ComponentTypeRef) + "[]" + " instead")]
  [LastSupportedVersion("3.0")]
    public class ComponentTypeSetSelector
    {
        public string[] ComponentTypeNames = null;
        public uint[] RawValues = null;

        /// <summary>
        /// Null until Set is first read; Reset clears it so the next read rebuilds from RawValues.
        /// </summary>
        private ComponentSet? _set = null;

        public ComponentSet Set
        {
            get
            {
                if (_set.HasValue == false)
                {
                    _set = CreateComponentSet();
                }

                return _set.Value;
            }
        }

        public void Reset()
        {
            _set = null;
        }

        private ComponentSet CreateComponentSet()
        {
            var set = new ComponentSet();
            if (RawValues != null && RawValues.Length > 0)
            {
                foreach (var nameHash in RawValues)
                {
                    try
                    {
                        // A hash that fails to resolve throws, is logged and skipped, so the set
                        // holds only the ids that resolved.
                        set.Add(ComponentTypeId.GetComponentIndex(ComponentTypeRef.FromRaw(nameHash)));
                    }
                    catch
                    {
                        InternalLogStreams.LogError?.Log("Invalid type nameHash found in ComponentTypeSetSelector: " + $"'{nameHash}'");
                    }
                }
            }

            return set;
        }
    }
}

#pragma warning disable 0618 // ignore obsolete warning

namespace Quantum
{
    [Serializable]
    [Obsolete("Use " + nameof(ComponentTypeRef) + " instead")]
    public class ComponentTypeSelector
    {
        [Obsolete]
        public string ComponentTypeName;

        public UInt32 RawValue = 0;

        private Int32 _index;

        /// <summary>
        /// Goes through Id, so reading it triggers the same lazy lookup.
        /// </summary>
        public Type Type => ComponentTypeId.GetComponentType(Id);

        public Int32 Id
        {
            get
            {
                // Only a positive index counts as cached; a result of zero or less is resolved
                // again on every read.
                if (_index <= 0)
                {
                    _index = GetId();
                }

                return _index;
            }
        }

        // Actual resolving of this selector instance
        private Int32 GetId() => ComponentTypeId
          .GetComponentIndex(ComponentTypeRef.FromRaw(RawValue));
    }
}

#pragma warning restore 0618 // restore obsolete warning
