/*
 * Bundles several deterministic commands into one by serializing a count followed by each command
 * through the supplied command serializer, and disposes them together.
 */
using System.Collections.Generic;
using Photon.Deterministic;

namespace Quantum.Core {
  public class CompoundCommand : DeterministicCommand {

    public List<DeterministicCommand> Commands = new List<DeterministicCommand>();

    public override void Serialize(BitStream stream, DeterministicCommandSerializer cmdSerializer) {
      int n = Commands.Count;
      stream.Serialize(ref n);
    
      // Reading replaces the list. Commands that ReadNext reports as failed are skipped, so the
      // list can end up shorter than n.
      if (stream.Reading) {
        Commands.Clear();
      }
    
      for (int i = 0; i < n; ++i) {
        if (stream.Writing) {
          cmdSerializer.PackNext(stream, Commands[i]);
        } else {
          DeterministicCommand cmd;
          if (cmdSerializer.ReadNext(stream, out cmd)) {
            Commands.Add(cmd);
          }
        }
      }
    }

    public override void Serialize(BitStream stream) {
    }

    public override void Dispose() {
      foreach (var c in Commands) {
        c.Dispose();
      }
      
      base.Dispose();
    }
  }
}
