/*
 * Pair of titles, one for a cancelled task and one for a declared task.
 */
using System;

namespace VELTAREX.Models
{
    public class TacheAnnuleeViewModel
    {
        public virtual String  TitleTacheAnnulee { get; set; }

        public virtual String TitleTacheDeclaree { get; set; }
    }
}
