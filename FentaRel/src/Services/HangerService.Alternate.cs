using System;
using System.Collections.Generic;
using System.Linq;
using FentaRel.Services.Hangers;

namespace FentaRel.Services
{
    public partial class HangerService {
        // The hosts of the run whose stretch meets the shortfall, each once.
        private static List<long> AlternateHostIds(HangerWholeRunLayout.Run run, HangerAlternateSpacing.Short shortfall) {
            return run.Pieces
                .Where(p => !p.ContextOnly && p.High >= shortfall.From - 1e-6 && p.Low <= shortfall.To + 1e-6)
                .Select(p => p.Id).Distinct().ToList();
        }
    }
}
