/*
 * Two entity jigs let the user place a block reference interactively: one asks for an insertion
 * point and moves the reference there, the other asks for an angle and turns the reference. In
 * each, Sampler reads one answer from the jig prompts and keeps it in a field, and Update writes
 * that field onto the reference given to the constructor. A cancelled prompt ends the drag with
 * Cancel, and an answer equal to the kept value gives NoChange.
 */
namespace AcObjectExtensions
{
    using Bricscad.EditorInput;
    using Teigha.DatabaseServices;
    using Teigha.Geometry;

    /// <summary>Jig, das den Einfügepunkt einer Blockreferenz abfragt und die Referenz dorthin schiebt.</summary>
    internal class BlockRefJig : EntityJig
    {
        private Point3d mPosition;

        internal BlockRefJig(BlockReference _br) : base(_br)
        {
            // Starting from the reference's current position means a first answer at that same
            // point counts as no change.
            mPosition = _br.Position;
        }

        protected override SamplerStatus Sampler(JigPrompts _prompts)
        {
            PromptPointResult _res = _prompts.AcquirePoint(new JigPromptPointOptions("\nEinfügepunkt: "));
            if (_res.Status != PromptStatus.OK) return SamplerStatus.Cancel;
            if (_res.Value == mPosition) return SamplerStatus.NoChange;
            mPosition = _res.Value;
            return SamplerStatus.OK;
        }

        protected override bool Update()
        {
            ((BlockReference)Entity).Position = mPosition;
            return true;
        }
    }

    /// <summary>Jig, das den Drehwinkel einer Blockreferenz abfragt und die Referenz dreht; mActualRotation hält den Winkel.</summary>
    internal class BlockJigRotate : EntityJig
    {
        private readonly string mPrompt;
        /// <summary>
        /// Left internal so the caller can read the last accepted angle after the drag; the value
        /// from AcquireAngle is kept as is and written to Rotation unchanged.
        /// </summary>
        internal double mActualRotation;

        internal BlockJigRotate(BlockReference _br, string _Prompt) : base(_br)
        {
            mPrompt = _Prompt;
            mActualRotation = _br.Rotation;
        }

        protected override SamplerStatus Sampler(JigPrompts _prompts)
        {
            PromptDoubleResult _res = _prompts.AcquireAngle(new JigPromptAngleOptions(mPrompt));
            if (_res.Status != PromptStatus.OK) return SamplerStatus.Cancel;
            if (_res.Value == mActualRotation) return SamplerStatus.NoChange;
            mActualRotation = _res.Value;
            return SamplerStatus.OK;
        }

        protected override bool Update()
        {
            ((BlockReference)Entity).Rotation = mActualRotation;
            return true;
        }
    }
}
