using System.Globalization;
using System.Text.Json.Nodes;

namespace GalveRix.Analysis;

/// <summary>Runs OpenSees on a generated Tcl script.</summary>
public static partial class OpenSeesRunner
{
    /// <summary>
    /// Message text for the case where the OpenSees executable cannot be found; it offers two
    /// remedies: picking OpenSees.exe through the Analysis menu, or setting the FEA_OPENSEES
    /// environment variable.
    /// </summary>
    public const string NotFoundMessage =
        "OpenSees was not found. Install OpenSees (OpenSees.exe from https://opensees.berkeley.edu), then choose its OpenSees.exe with Analysis › OpenSees program… (or set the FEA_OPENSEES environment variable).";

    /// <summary>
    /// Optional callback receiving a string; [ThreadStatic] gives each thread its own slot, null
    /// until assigned on that thread, so a callback set on one thread is not seen by code running
    /// on another, and invoking it while null would throw.
    /// </summary>
    [ThreadStatic] internal static Action<string>? BentScriptObserver;

    /// <summary>
    /// Energy bookkeeping run inside OpenSees; each sample computes err = Ein − Ek − Ed − (wel +
    /// every group's work) and keeps the largest |err| as maxErr. Work terms use the trapezoid rule
    /// over a step: damping adds 0.5·(F + Fprev)·Δu per DOF, with F the reactions under -rayleigh
    /// minus those under -dynamic, and input power is −Σ m·(v·ag) over eMass, integrated with thDt.
    /// With feaEnergyEvery 0 the spacing is max(1, ceil(thN / thStride / 400)): thN 20000 and
    /// thStride 2 give a sample every 25th index. inv treats a pivot below 1e-30 as singular.
    /// </summary>
    private const string EnergyProcs = """
        namespace eval fe {
          # 4×4 inverse (Gauss–Jordan, partial pivoting) of a row-major list; {} when singular.
          proc inv {a n} {
            for {set i 0} {$i < $n} {incr i} { for {set j 0} {$j < $n} {incr j} { set m($i,$j) [lindex $a [expr {$i * $n + $j}]]; set v($i,$j) [expr {$i == $j ? 1.0 : 0.0}] } }
            for {set c 0} {$c < $n} {incr c} {
              set p $c
              for {set r [expr {$c + 1}]} {$r < $n} {incr r} { if {abs($m($r,$c)) > abs($m($p,$c))} { set p $r } }
              if {abs($m($p,$c)) < 1e-30} { return {} }
              if {$p != $c} { for {set j 0} {$j < $n} {incr j} { set t $m($c,$j); set m($c,$j) $m($p,$j); set m($p,$j) $t; set t $v($c,$j); set v($c,$j) $v($p,$j); set v($p,$j) $t } }
              set d $m($c,$c)
              for {set j 0} {$j < $n} {incr j} { set m($c,$j) [expr {$m($c,$j) / $d}]; set v($c,$j) [expr {$v($c,$j) / $d}] }
              for {set r 0} {$r < $n} {incr r} {
                if {$r == $c} continue
                set f $m($r,$c)
                if {$f == 0} continue
                for {set j 0} {$j < $n} {incr j} { set m($r,$j) [expr {$m($r,$j) - $f * $m($c,$j)}]; set v($r,$j) [expr {$v($r,$j) - $f * $v($c,$j)}] }
              }
            }
            set out {}
            for {set i 0} {$i < $n} {incr i} { for {set j 0} {$j < $n} {incr j} { lappend out $v($i,$j) } }
            return $out
          }
          # The initial basic flexibility (6×6, row-major) of a force-based / mixed fibre element: Σ w bᵀ fs b over its integration points, fs the
          # inverse of the section stiffness after gravity; basic forces N, Mz_i, Mz_j, My_i, My_j, T, section forces P, Mz, My, T. {} when a section
          # is not P-Mz-My-T (sections aggregated with shear springs).
          proc beamFlex {e} {
            set xs [eleResponse $e integrationPoints]; set ws [eleResponse $e integrationWeights]
            set L 0.0; foreach w $ws { set L [expr {$L + $w}] }
            if {$L <= 0} { return {} }
            for {set i 0} {$i < 36} {incr i} { set F($i) 0.0 }
            set ip 0
            foreach x $xs w $ws {
              incr ip
              set ks [eleResponse $e section $ip stiffness]
              if {[llength $ks] != 16} { return {} }
              set fs [inv $ks 4]
              if {$fs eq {}} { return {} }
              set xi [expr {$x / $L}]
              # b: rows P, Mz, My, T; columns the six basic forces.
              set b [list 1 0 0 0 0 0  0 [expr {$xi - 1}] $xi 0 0 0  0 0 0 [expr {$xi - 1}] $xi 0  0 0 0 0 0 1]
              for {set r 0} {$r < 6} {incr r} {
                for {set c $r} {$c < 6} {incr c} {
                  set s 0.0
                  for {set i 0} {$i < 4} {incr i} {
                    set bi [lindex $b [expr {6 * $i + $r}]]
                    if {$bi == 0} continue
                    for {set j 0} {$j < 4} {incr j} {
                      set bj [lindex $b [expr {6 * $j + $c}]]
                      if {$bj != 0} { set s [expr {$s + $bi * [lindex $fs [expr {4 * $i + $j}]] * $bj}] }
                    }
                  }
                  set F([expr {6 * $r + $c}]) [expr {$F([expr {6 * $r + $c}]) + $w * $s}]
                }
              }
            }
            set out {}
            for {set r 0} {$r < 6} {incr r} { set row {}; for {set c 0} {$c < 6} {incr c} { lappend row [expr {$c >= $r ? $F([expr {6 * $r + $c}]) : $F([expr {6 * $c + $r}])}] }; lappend out $row }
            return $out
          }
          # The energy OpenSees keeps for an element (esec: Σ w · section energy; emat: its materials' energy, a truss's per unit volume × A·L).
          proc kept {e} {
            variable wm; variable ws; variable nm; variable ta; variable tl
            set s 0.0
            if {$wm($e) eq "esec"} {
              set i 0
              foreach w $ws($e) { incr i; set s [expr {$s + $w * [lindex [eleResponse $e section $i energy] 0]}] }
            } elseif {[info exists ta($e)]} {
              set s [expr {$ta($e) * $tl($e) * [lindex [eleResponse $e material energy] 0]}]
            } else {
              for {set i 1} {$i <= $nm($e)} {incr i} { set s [expr {$s + [lindex [eleResponse $e material $i energy] 0]}] }
            }
            return $s
          }
          # The gravity state (the datum of every term) and the element data; written once before the first step.
          proc init {} {
            variable groups; variable nl; variable wv; variable ta; variable tl
            variable nodes; variable u; variable u0; variable fdp; variable du
            variable en; variable f0; variable fp; variable W; variable meth; variable wm; variable ws; variable nm; variable E0
            variable stepEls; variable sampleEls; variable elastic; variable stepNodes; variable isStep
            variable fb0; variable q0; variable d0; variable k0; variable s0
            variable Ein 0.0; variable Ed 0.0; variable Ek 0.0; variable pw0 0.0; variable peak 0.0; variable maxErr 0.0
            global fh
            set nodes [getNodeTags]
            foreach n $nodes { set u0($n) [nodeDisp $n]; set u($n) $u0($n); set fdp($n) [lrepeat [llength $u0($n)] 0.0]; set du($n) $fdp($n) }
            foreach g $groups { set W($g) 0.0 }
            array set skip {beam 0 mvlem 0}
            set isNl [dict create]
            set stepEls {}; set sampleEls {}
            foreach {e g m w} $nl {
              dict set isNl $e 1
              set en($e) [eleNodes $e]; set f0($e) [eleForce $e]; set fp($e) $f0($e)
              # The work: from OpenSees's own energy at the samples when it keeps one, else integrated every step.
              if {$w eq "esec"} {
                set ws($e) [eleResponse $e integrationWeights]
                if {[llength $ws($e)] == 0 || [llength [eleResponse $e section 1 energy]] == 0} { set w step }
              } elseif {$w eq "emat"} {
                if {[info exists ta($e)]} {
                  lassign [nodeCoord [lindex $en($e) 0]] x1 y1 z1; lassign [nodeCoord [lindex $en($e) 1]] x2 y2 z2
                  set tl($e) [expr {sqrt(($x2 - $x1) ** 2 + ($y2 - $y1) ** 2 + ($z2 - $z1) ** 2)}]
                  if {[llength [eleResponse $e material energy]] == 0} { set w step }
                } else {
                  set nm($e) 0
                  while {$nm($e) < 12 && [llength [eleResponse $e material [expr {$nm($e) + 1}] energy]] == 1} { incr nm($e) }
                  if {$nm($e) == 0} { set w step }
                }
              }
              set wm($e) $w
              if {$w eq "step"} { lappend stepEls $e $g } else { lappend sampleEls $e $g; set E0($e) [kept $e] }
              if {$m eq "beam"} {
                set fb0($e) [beamFlex $e]
                if {$fb0($e) eq {}} { set m none; incr skip(beam) } else { set q0($e) [eleResponse $e basicForce] }
              } elseif {$m eq "link"} {
                set q0($e) [eleResponse $e basicForce]; set d0($e) [eleResponse $e basicDeformation]
                if {[llength $q0($e)] == 0 || [llength $q0($e)] != [llength $d0($e)]} { set m none }
              } elseif {$m eq "mvlem"} {
                set s0($e) [list [eleResponse $e Fiber_Stress_Concrete] [eleResponse $e Fiber_Stress_Steel] [eleResponse $e Shear_Force_Deformation]]
              } elseif {$m eq "none" && $g eq "wall"} { incr skip(mvlem) }
              set meth($e) $m
            }
            set elastic {}
            foreach e [getEleTags] { if {![dict exists $isNl $e]} { lappend elastic $e; set en($e) [eleNodes $e]; set f0($e) [eleForce $e] } }
            set sn [dict create]
            foreach {e g} $stepEls { foreach n $en($e) { dict set sn $n 1 } }
            set stepNodes [dict keys $sn]
            foreach n $stepNodes { set isStep($n) 1 }
            puts $fh "EGN $groups"
            puts $fh "EGX $skip(beam) $skip(mvlem) [llength $elastic] [expr {[llength $stepEls] / 2}] [expr {[llength $sampleEls] / 2}]"
          }
          # One record step: the damping work from the damping forces at every node, the work of the elements integrated step by step,
          # input and kinetic.
          proc step {k} {
            variable nodes; variable u; variable fdp; variable du; variable stepEls; variable en; variable f0; variable fp; variable W
            variable Ein; variable Ed; variable Ek; variable pw0; variable peak; variable stepNodes; variable isStep
            global thValues thValues2 thValuesV thDt dof dof2 shakeC shakeS eMass feaEnergy
            set g1 [expr {$k < [llength $thValues] ? [lindex $thValues $k] : 0.0}]
            set g2 [expr {[info exists thValues2] && $k < [llength $thValues2] ? [lindex $thValues2 $k] : 0.0}]
            set agV [expr {[info exists thValuesV] && $k < [llength $thValuesV] ? [lindex $thValuesV $k] : 0.0}]
            set agA [expr {$shakeC * $g1 - $shakeS * $g2}]; set agB [expr {$shakeS * $g1 + $shakeC * $g2}]
            # "reactions -dynamic": resisting + inertia + damping; "reactions -rayleigh": the same without the damping. Their difference is the
            # damping force on the node; the force the frame's damping does work against is its negative (r2 − r1).
            # Totals only ($feaEnergy 2, the summary runs): no damping forces (the damping is then what the other terms leave), the
            # displacements of the stepped elements' nodes only.
            if {$feaEnergy == 2} {
              foreach n $stepNodes {
                set un [nodeDisp $n]; set dn {}
                foreach a $un b $u($n) { lappend dn [expr {$a - $b}] }
                set u($n) $un; set du($n) $dn
              }
            } else {
              reactions -dynamic
              foreach n $nodes { set r1($n) [nodeReaction $n] }
              reactions -rayleigh
              set dD 0.0
              # Every node of the domain (an offset shell's copies too, ~4 per shell): the hot loop of the run. Six-DOF nodes are unrolled —
              # the same subtractions and the same left-to-right sum as the general loop below, so the result is bit for bit the same, in
              # about a third of the Tcl commands. du is kept only where the stepped elements read it.
              foreach n $nodes {
                set un [nodeDisp $n]; set rn [nodeReaction $n]
                if {[llength $un] == 6 && [llength $rn] == 6} {
                  lassign $un a0 a1 a2 a3 a4 a5; lassign $u($n) b0 b1 b2 b3 b4 b5; lassign $rn x0 x1 x2 x3 x4 x5
                  lassign $r1($n) y0 y1 y2 y3 y4 y5; lassign $fdp($n) p0 p1 p2 p3 p4 p5
                  set D0 [expr {$a0 - $b0}]; set D1 [expr {$a1 - $b1}]; set D2 [expr {$a2 - $b2}]
                  set D3 [expr {$a3 - $b3}]; set D4 [expr {$a4 - $b4}]; set D5 [expr {$a5 - $b5}]
                  set F0 [expr {$x0 - $y0}]; set F1 [expr {$x1 - $y1}]; set F2 [expr {$x2 - $y2}]
                  set F3 [expr {$x3 - $y3}]; set F4 [expr {$x4 - $y4}]; set F5 [expr {$x5 - $y5}]
                  set dD [expr {$dD + 0.5 * ($F0 + $p0) * $D0 + 0.5 * ($F1 + $p1) * $D1 + 0.5 * ($F2 + $p2) * $D2 + 0.5 * ($F3 + $p3) * $D3 + 0.5 * ($F4 + $p4) * $D4 + 0.5 * ($F5 + $p5) * $D5}]
                  set u($n) $un; set fdp($n) [list $F0 $F1 $F2 $F3 $F4 $F5]
                  if {[info exists isStep($n)]} { set du($n) [list $D0 $D1 $D2 $D3 $D4 $D5] }
                  continue
                }
                set dn {}; set fn {}
                foreach a $un b $u($n) x $rn y $r1($n) p $fdp($n) {
                  set d [expr {$a - $b}]; set f [expr {$x - $y}]
                  set dD [expr {$dD + 0.5 * ($f + $p) * $d}]
                  lappend dn $d; lappend fn $f
                }
                set u($n) $un; set du($n) $dn; set fdp($n) $fn
              }
              # No plain "reactions" after: the loop's frames call it before they read the reactions (OpenSeesRunner.TimeHistory.cs).
              set Ed [expr {$Ed + $dD}]
            }
            foreach {e g} $stepEls {
              set f [eleForce $e]
              set per [expr {[llength $f] / max(1, [llength $en($e)])}]
              set d {}
              foreach n $en($e) { lappend d {*}[lrange $du($n) 0 [expr {$per - 1}]] }
              set w 0.0
              foreach a $f b $fp($e) c $f0($e) x $d { set w [expr {$w + (0.5 * ($a + $b) - $c) * $x}] }
              set W($g) [expr {$W($g) + $w}]; set fp($e) $f
            }
            set pw 0.0; set ke 0.0
            set i1 [expr {$dof - 1}]; set i2 [expr {$dof2 - 1}]
            foreach {n m} $eMass {
              set v [nodeVel $n]
              set v1 [lindex $v $i1]; set v2 [lindex $v $i2]; set v3 [lindex $v 2]
              set pw [expr {$pw - $m * ($v1 * $agA + $v2 * $agB + $v3 * $agV)}]
              set ke [expr {$ke + 0.5 * $m * ($v1 * $v1 + $v2 * $v2 + $v3 * $v3)}]
            }
            set Ein [expr {$Ein + 0.5 * ($pw + $pw0) * $thDt}]; set pw0 $pw; set Ek $ke
            if {abs($Ein) > $peak} { set peak [expr {abs($Ein)}] }
          }
          # f0·(u − u0) of an element: the work its gravity forces would do over the displacement since gravity (taken out of kept energy).
          proc f0du {e} {
            variable en; variable f0; variable u; variable u0
            set per [expr {[llength $f0($e)] / max(1, [llength $en($e)])}]
            set d {}
            foreach n $en($e) { foreach a [lrange $u($n) 0 [expr {$per - 1}]] b [lrange $u0($n) 0 [expr {$per - 1}]] { lappend d [expr {$a - $b}] } }
            set s 0.0
            foreach c $f0($e) x $d { set s [expr {$s + $c * $x}] }
            return $s
          }
          # The state terms at a sample: the elastic elements' work (= their strain energy), the work of the elements read from OpenSees's
          # own energy, and each group's recoverable strain energy. Returns {wel {g W S} …}, W the group's work at this sample.
          proc state {} {
            variable elastic; variable en; variable f0; variable u; variable u0; variable nl; variable meth; variable groups; variable W
            variable sampleEls; variable E0
            variable fb0; variable q0; variable d0; variable k0; variable s0; variable wv; variable nodes
            global feaEnergy
            if {$feaEnergy == 2} { foreach n $nodes { set u($n) [nodeDisp $n] } }
            set wel 0.0
            foreach e $elastic {
              set f [eleForce $e]
              set per [expr {[llength $f] / max(1, [llength $en($e)])}]
              set d {}
              foreach n $en($e) { foreach a [lrange $u($n) 0 [expr {$per - 1}]] b [lrange $u0($n) 0 [expr {$per - 1}]] { lappend d [expr {$a - $b}] } }
              foreach a $f c $f0($e) x $d { set wel [expr {$wel + 0.5 * ($a - $c) * $x}] }
            }
            foreach g $groups { set S($g) 0.0; set Wg($g) $W($g) }
            foreach {e g} $sampleEls { set Wg($g) [expr {$Wg($g) + [kept $e] - $E0($e) - [f0du $e]}] }
            foreach {e g m w} $nl {
              switch -- $meth($e) {
                beam {
                  set dq {}; foreach a [eleResponse $e basicForce] b $q0($e) { lappend dq [expr {$a - $b}] }
                  set s 0.0; set i 0
                  foreach fr $dq row $fb0($e) { set t 0.0; foreach fc $dq x $row { set t [expr {$t + $x * $fc}] }; set s [expr {$s + $fr * $t}] }
                  set S($g) [expr {$S($g) + 0.5 * $s}]
                }
                link {
                  set c 0
                  foreach a [eleResponse $e basicForce] b $q0($e) x [eleResponse $e basicDeformation] y $d0($e) {
                    set dq [expr {$a - $b}]; set dd [expr {$x - $y}]
                    # The initial stiffness of each component, from its first move (elastic).
                    if {![info exists k0($e,$c)] && abs($dd) > 1e-9 && abs($dq) > 0} { set k0($e,$c) [expr {abs($dq / $dd)}] }
                    if {[info exists k0($e,$c)] && $k0($e,$c) > 0} { set S($g) [expr {$S($g) + 0.5 * $dq * $dq / $k0($e,$c)}] }
                    incr c
                  }
                }
                mvlem {
                  lassign $wv($e) cc cs
                  lassign $s0($e) c0 st0 sh0
                  set s 0.0
                  foreach a [eleResponse $e Fiber_Stress_Concrete] b $c0 k $cc { set s [expr {$s + $k * ($a - $b) * ($a - $b)}] }
                  foreach a [eleResponse $e Fiber_Stress_Steel] b $st0 k $cs { set s [expr {$s + $k * ($a - $b) * ($a - $b)}] }
                  lassign [eleResponse $e Shear_Force_Deformation] sv sg
                  set s [expr {$s + 0.5 * ($sv - [lindex $sh0 0]) * ($sg - [lindex $sh0 1])}]
                  set S($g) [expr {$S($g) + $s}]
                }
              }
            }
            set out [list $wel]
            foreach g $groups { lappend out [list $g $Wg($g) $S($g)] }
            return $out
          }
          # A sample (EN: time, input, kinetic, damping, elastic work; EG: work and strain energy of each group), every $feaEnergyEvery samples
          # (0: as many as give about 600 points over the run) and at the end.
          proc sample {idx t final} {
            variable groups; variable W; variable Ein; variable Ek; variable Ed; variable peak; variable maxErr; variable every
            global fh feaEnergy feaEnergyEvery thN thStride
            if {![info exists every]} {
              set every $feaEnergyEvery
              if {$every <= 0} { set every [expr {max(1, int(ceil(double($thN) / $thStride / 400.0)))}] }
            }
            if {$feaEnergy != 1 || (!$final && $idx % $every != 0)} return
            set st [state]
            set wel [lindex $st 0]
            set eg {}; set sum $wel
            foreach pr [lrange $st 1 end] { lassign $pr g w s; lappend eg $w $s; set sum [expr {$sum + $w}] }
            set err [expr {$Ein - $Ek - $Ed - $sum}]
            if {abs($err) > $maxErr} { set maxErr [expr {abs($err)}] }
            puts $fh "EN $idx $t $Ein $Ek $Ed $wel"
            puts $fh "EG $idx $eg"
          }
          # The totals at the end of the run (also for the summary runs, which write no samples).
          proc totals {t} {
            variable groups; variable W; variable Ein; variable Ek; variable Ed; variable peak; variable maxErr
            global fh
            set st [state]
            set eg {}
            set sum [lindex $st 0]
            foreach pr [lrange $st 1 end] { lassign $pr g w s; lappend eg $w $s; set sum [expr {$sum + $w}] }
            # Totals only: the damping is what the other terms leave (no check; maxErr −1 says so).
            global feaEnergy
            if {$feaEnergy == 2} { set Ed [expr {$Ein - $Ek - $sum}]; set maxErr -1 }
            puts $fh "ENT $t $Ein $Ek $Ed [lindex $st 0] $peak $maxErr $eg"
          }
        }
        """;

    /// <summary>
    /// Fixed status text naming the basis of the degrading (IMK) hinge parameters for RC members,
    /// steel columns and steel beams, including the beam My ratio, Mc/My and the residual it
    /// quotes; it holds wording only, and nothing in this class reads values from it.
    /// </summary>
    internal const string ImkStatus = "Degrading (IMK) hinges: RC from Haselton et al. as given in NIST GCR 17-917-46v3 Eqs. 4-4 to 4-9; " +
        "steel columns from Lignos et al. (2019) Eqs. 2, 3, 5, 7, 9, 11, 13; steel beams θp, θpc from NIST GCR 17-917-46v2 Eqs. 4-6a, 4-7a " +
        "(or Lignos & Krawinkler 2011) ; beam My = 1.2 Mp (NIST Eq. 4-2 β, 1.1 with the 2011 set), beam Λ (Lignos & Krawinkler 2011 Eq. 13), " +
        "Mc/My = 1.1 and residual 0.4 My — all checked against the published texts 2026-11-13.";
    /// <summary>
    /// Fixed status text stating which member behaviour parameters, such as the shear-spring
    /// plateau and residual and the RC joint backbone rotations, are this program's own choices
    /// rather than code values.
    /// </summary>
    internal const string MembersStatus = "Member behaviours: shear-spring degradation (plateau 0.004, 20 % residual), " +
        "RC joint backbones (0.015 / 0.03 rad, 20 %) and the layered slab and SFI wall material parameters are this program's choices, not code values; the steel " +
        "panel zone follows Krawinkler as presented in NIST GCR 17-917-46v2.";

    /// <summary>
    /// Fixed integer identifiers for the SFI concrete and steel, one apart; they differ from the
    /// wall pair below, so the two sets of numbers do not coincide.
    /// </summary>
    private const int SfiConcrete = 450011;
    /// <summary>
    /// Steel member of the SFI pair, one above SfiConcrete.
    /// </summary>
    private const int SfiSteel = 450012;

    /// <summary>
    /// Fixed integer identifiers for the wall concrete and steel, in the same one-apart pattern as
    /// the SFI pair but ten below it.
    /// </summary>
    private const int WallConcrete = 450001;
    /// <summary>
    /// Steel member of the wall pair, one above WallConcrete and ten below SfiSteel.
    /// </summary>
    private const int WallSteel = 450002;

    /// <summary>
    /// Upper bound of 4000 output rows; being internal, it is visible across the assembly, unlike
    /// the private limits around it.
    /// </summary>
    internal const int MaxOutputRows = 4000;
    /// <summary>
    /// Private upper bound of 200 gauge histories, usable only within this class.
    /// </summary>
    private const int MaxGaugeHistories = 200;
    /// <summary>
    /// Walks input.framePushover.bridge; the null-conditional gives null when framePushover is
    /// absent, and the as cast gives null when bridge is absent or not an object. If framePushover
    /// exists but is not an object, the string indexer throws instead of returning null.
    /// </summary>
    private static JsonObject? BridgeOf(JsonObject input) => input["framePushover"]?["bridge"] as JsonObject;

    /// <summary>The bars the declared bearings take out of the model (bridge.bearings, each with drop: [bar…]).</summary>
    private static HashSet<int> BridgeDroppedBars(JsonObject? bridge)
    {
        // No bridge, no bearings key, or a bearings value that is not an array yields an empty set
        // rather than null, so callers can test membership directly.
        if (bridge?["bearings"] is not JsonArray a) return [];
        // Flattens every bearing's drop list into one set: a bearing without drop, or whose drop
        // is not an array, adds nothing, and repeated bars collapse. For bearings [{drop:[3,4]},
        // {drop:[4,7]}, {}] the result is {3, 4, 7}. A null bearing entry, or a null or
        // non-integer bar, throws instead of being skipped.
        return a.SelectMany(b => ((b!["drop"] as JsonArray) ?? new JsonArray()).Select(x => x!.GetValue<int>())).ToHashSet();
    }

    /// <summary>bridge.stiffness.&lt;element&gt; — optional factors on that elastic beam's bending (Iy, Iz) and torsion (J)
    /// stiffness (1, 1 when absent).</summary>
    private static (double bending, double torsion) BridgeStiffness(JsonObject? bridge, int element)
    {
        // The key is the element number in invariant digits, so element 12 looks up
        // stiffness["12"]. A missing bridge or stiffness object, a missing key, a value that is
        // not an array, or one with fewer than two entries gives the neutral (1, 1), and entries
        // past the second are ignored. A stiffness value that is present but not an object makes
        // the indexer throw.
        if (bridge?["stiffness"]?[element.ToString(CultureInfo.InvariantCulture)] is not JsonArray a || a.Count < 2) return (1, 1);
        // The first entry becomes the bending factor and the second the torsion factor, each
        // passed to Num with 1 as its second argument, matching the neutral default above.
        return (Num(a[0], 1), Num(a[1], 1));
    }
    /// <summary>
    /// Standard acceleration of gravity in m/s²; multiplying an acceleration in g by it gives m/s²,
    /// e.g. 0.3 g × 9.80665 = 2.941995 m/s².
    /// </summary>
    internal const double StandardGravity = 9.80665; // m/s²
    /// <summary>
    /// Fixed status text for site response: a one-dimensional soil column with a compliant base,
    /// where nonlinear soil parameters that are not entered come from suggested defaults rather
    /// than a site calibration.
    /// </summary>
    internal const string SiteStatus = "Site response: 1-D soil column (OpenSees), Lysmer–Joyner–Chen compliant base; the nonlinear soil parameters " +
        "other than those entered are the OpenSees manual's suggested values, not a site calibration.";

    /// <summary>
    /// Per-thread stack of JSON objects; [ThreadStatic] gives each thread its own field, null until
    /// that thread creates a stack, so objects pushed on one thread are invisible to another and
    /// each access must handle the null case first.
    /// </summary>
    [ThreadStatic] private static Stack<JsonObject>? paramStack;

    /// <summary>
    /// Private limit of 450 on removal frames, fixed at compile time and usable only within this
    /// class.
    /// </summary>
    private const int RemovalFrameCap = 450;
}
