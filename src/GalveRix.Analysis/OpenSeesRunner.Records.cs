/*
 * Builds OpenSees uniaxialMaterial command strings for IMK material specs and declares the helper
 * types the runner uses: a mutable holder for linear results keyed by integer id, joint, recorder
 * and output records, solver settings, and a scope that pops a shared parameter stack once on
 * disposal.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace GalveRix.Analysis;

public static partial class OpenSeesRunner
{
    public sealed partial record ImkSpec
    {
        public string Command(int tag)
        {
            string backbone=$"{D(ThetaP)} {D(ThetaPc)} {D(ThetaU)} {D(My)} {D(McMy)} {D(Residual)}";
            string cycle=D(P("imkC",1));
            // The shared argument list repeats the backbone group twice, Lambda twice and the
            // cycle value four times, then two scaled Lambda terms and a doubled closing term.
            string basic=$"{D(K)} {backbone} {backbone} {D(Lambda)} {D(Lambda)} {D(P("imkLambdaA",1)*Lambda)} {D(P("imkLambdaK",1)*Lambda)} {cycle} {cycle} {cycle} {cycle} {D(P("imkD",1))} {D(P("imkD",1))}";
            // Any Material other than the two named IMK variants falls through to IMKBilin, which
            // drops the imkLambdaA term and uses three cycle values instead of four.
            return Material switch
            {
                "IMKPeakOriented"=>$"uniaxialMaterial IMKPeakOriented {tag} {basic}",
                "IMKPinching"=>$"uniaxialMaterial IMKPinching {tag} {basic} {D(P("imkKappaF",0.5))} {D(P("imkKappaD",0.5))}",
                _=>$"uniaxialMaterial IMKBilin {tag} {D(K)} {backbone} {backbone} {D(Lambda)} {D(Lambda)} {D(P("imkLambdaK",1)*Lambda)} {cycle} {cycle} {cycle} {D(P("imkD",1))} {D(P("imkD",1))}"
            };
        }
    }
    private sealed class LinearState
    {
        public required string Kind { get;init; }
        public int Index { get;init; }
        public double Value { get;init; }
        /// <summary>
        /// Flag is the only scalar settable after construction.
        /// </summary>
        public int Flag { get;set; }
        public Dictionary<int,double[]> Disp { get; } = new();
        public Dictionary<int,double[]> React { get; } = new();
        public Dictionary<int,double[]> BeamF { get; } = new();
        public Dictionary<int,double> BarN { get; } = new();
    }
    internal sealed record JointPlan(int Node,int Copy,HashSet<int> Beams,string MatX,string MatY);
    internal sealed record RecorderSpec(string Name,string Type,string Target,int[] Ids,int[] Dofs,string Words,double DT,int[] JNodes,int Dof,int Perp);
    internal sealed record OutputSpec(bool Convergence,bool Modal,bool Links,bool Motion,bool Model,List<RecorderSpec> Recorders)
    {
        /// <summary>
        /// True when any flag is set or at least one recorder is listed.
        /// </summary>
        public bool Any=>Convergence||Modal||Links||Motion||Model||Recorders.Count>0;
    }
    private sealed class ParamScope:IDisposable
    {
        bool done;
        public void Dispose()
        {
            // The done guard keeps repeated Dispose calls from popping more than one entry.
            if(done)return;done=true;
            paramStack?.Pop();
        }
    }
    internal sealed partial record SolverSettings(string Test,double TolStatic,double TolDynamic,double IterFactor,
        string[] Algorithms,string System,string Numberer,string Constraints,string Integrator,
        double HhtAlpha,double RhoInf,bool ArcLength);
}
