# opensees.tcl: the GalveRix OpenSees stand-in (run by the launcher stubs/opensees/OpenSees).
#
# THIS IS NOT A STRUCTURAL SOLVER and its numbers are not results. No registry serves OpenSees, so the
# tests and the example run the generated scripts on this file instead: it defines, in plain Tcl 8.6, the
# OpenSees commands those scripts use. Model commands are accepted and keep what later queries need (nodes
# and coordinates, fixes, elements and their nodes, masses, time series, load patterns, recorders). Queries
# answer values of the shape OpenSees gives, made up plainly and deterministically from the input:
#   - the "reach" r of a node is its distance to the nearest node fixed in all translations over the
#     largest such distance (1 for every node when none is fixed); fixed DOFs never move;
#   - the applied force F(t) in each DOF is the sum of every pattern's loads times its factor (a
#     UniformExcitation adds -total mass x ground acceleration); the stiffness is K = 1e6 x element count;
#   - nodeDisp = r (F / K + displacement-control offset); nodeVel and nodeAccel are its differences in time;
#     nodeReaction shares -F among the nodes fixed in that DOF, so the reactions balance the loads;
#   - element forces are 1e6 x (node displacement - the element's mean), deformations those differences;
#   - eigen n gives n ascending values (K / total mass) k^2, nodeEigenvector a cosine of k, DOF and reach.
# analyze n [dt] returns 0 after n steps: each advances the time by dt (Transient) or the load factor by
# the LoadControl/ArcLength increment, or, under DisplacementControl, by what moves the controlled DOF by
# the integrator's increment. Recorders write their rows after every step; envelopes are written, and all
# files closed, on `remove recorders`, `wipe` or exit. `version` says it is the stand-in.

namespace eval ::os {
    variable version "0.1 (GalveRix OpenSees stand-in: no structural solve)"
    variable K0 1.0e6
    variable nrec 0
    variable rec
    array set rec {}
}

# ---------------------------------------------------------------- state
proc ::os::clear {} {
    foreach v {node nndf fixv mass ele ts pat frozen} { variable $v; array unset $v; array set $v {} }
    variable ndm 3 ndf 6 cur "" time 0.0 dtLast 0.0 integ {LoadControl 1.0} atype Static
    variable push {0 0 0 0 0 0} lam {} rsa {} epoch 0 geoEpoch 0 cacheAt -1 geoAt -1
}
::os::clear

proc ::os::touch {{geo 0}} {
    variable epoch; incr epoch
    if {$geo} { variable geoEpoch; incr geoEpoch }
}

proc ::os::pad {l n} {
    while {[llength $l] < $n} { lappend l 0.0 }
    return [lrange $l 0 [expr {$n - 1}]]
}

proc ::os::isnum {x} { string is double -strict $x }

# The reach of every node, the nodes fixed in each DOF, the total mass in each DOF (recomputed on change).
proc ::os::geometry {} {
    variable geoAt; variable geoEpoch
    if {$geoAt == $geoEpoch} return
    variable node; variable fixv; variable mass; variable ndm; variable reach; variable nfix; variable mtot
    array unset reach
    set held {}
    set nfix {0 0 0 0 0 0}
    foreach n [array names fixv] {
        set f $fixv($n)
        if {[lsearch -exact [lrange $f 0 [expr {min($ndm, 3) - 1}]] 0] < 0} { lappend held $node($n) }
        for {set d 0} {$d < 6 && $d < [llength $f]} {incr d} { if {[lindex $f $d]} { lset nfix $d [expr {[lindex $nfix $d] + 1}] } }
    }
    set big 0.0
    foreach n [array names node] {
        set best 1.0
        if {[llength $held]} {
            set best 1e300
            foreach p $held {
                set s 0.0
                foreach a $node($n) b $p { if {$a ne "" && $b ne ""} { set s [expr {$s + ($a - $b) ** 2}] } }
                if {$s < $best} { set best $s }
            }
            set best [expr {sqrt($best)}]
        }
        set reach($n) $best
        if {$best > $big} { set big $best }
    }
    if {$big > 0} { foreach n [array names reach] { set reach($n) [expr {$reach($n) / $big}] } }
    set mtot {0 0 0 0 0 0}
    foreach n [array names mass] {
        foreach v [pad $mass($n) 6] d {0 1 2 3 4 5} { lset mtot $d [expr {[lindex $mtot $d] + $v}] }
    }
    set count [array size node]
    for {set d 0} {$d < 6} {incr d} { if {[lindex $mtot $d] <= 0} { lset mtot $d [expr {double(max(1, $count))}] } }
    set geoAt $geoEpoch
}

proc ::os::compliance {} {
    variable ele; variable K0
    return [expr {1.0 / ($K0 * max(1, [array size ele]))}]
}

# ---------------------------------------------------------------- time series and forces
proc ::os::mkts {tag spec} {
    variable ts
    set type [lindex $spec 0]
    set s [dict create type $type factor 1.0 dt 0.0 values {} times {} start 0.0]
    set a [lrange $spec 1 end]
    for {set i 0} {$i < [llength $a]} {incr i} {
        set w [lindex $a $i]
        switch -- $w {
            -factor - -fact { dict set s factor [lindex $a [incr i]] }
            -dt { dict set s dt [lindex $a [incr i]] }
            -values { dict set s values [lindex $a [incr i]] }
            -time { dict set s times [lindex $a [incr i]] }
            -startTime - -tStart { dict set s start [lindex $a [incr i]] }
            -filePath {
                set f [open [lindex $a [incr i]] r]; dict set s values [regexp -all -inline {\S+} [read $f]]; close $f
            }
        }
    }
    set ts($tag) $s
}

proc ::os::sval {tag t} {
    variable ts
    if {![info exists ts($tag)]} { return 1.0 }
    set s $ts($tag)
    set f [dict get $s factor]
    switch -- [dict get $s type] {
        Linear { return [expr {$f * $t}] }
        Path {
            set v [dict get $s values]
            set n [llength $v]
            if {$n == 0} { return 0.0 }
            set tt [dict get $s times]
            if {[llength $tt] >= 2} {
                if {$t <= [lindex $tt 0]} { return [expr {$f * [lindex $v 0]}] }
                for {set i 1} {$i < [llength $tt] && $i < $n} {incr i} {
                    set t1 [lindex $tt $i]
                    if {$t <= $t1} {
                        set t0 [lindex $tt [expr {$i - 1}]]
                        set x [expr {$t1 > $t0 ? ($t - $t0) / ($t1 - $t0) : 1.0}]
                        return [expr {$f * ((1 - $x) * [lindex $v [expr {$i - 1}]] + $x * [lindex $v $i])}]
                    }
                }
                return 0.0
            }
            set dt [dict get $s dt]
            if {$dt <= 0} { return 0.0 }
            set x [expr {($t - [dict get $s start]) / $dt}]
            if {$x < 0 || $x > $n - 1} { return 0.0 }
            set i [expr {min($n - 2, int(floor($x)))}]
            if {$i < 0} { return [expr {$f * [lindex $v 0]}] }
            set x [expr {$x - $i}]
            return [expr {$f * ((1 - $x) * [lindex $v $i] + $x * [lindex $v [expr {$i + 1}]])}]
        }
        default { return $f }
    }
}

proc ::os::factor {p t} {
    variable pat; variable frozen
    if {[info exists frozen($p)]} { return $frozen($p) }
    return [expr {[sval [dict get $pat($p) series] $t] * [dict get $pat($p) fact]}]
}

# The applied force in DOFs 1..6 at time t.
proc ::os::force {t} {
    variable pat; variable mtot
    geometry
    set F {0 0 0 0 0 0}
    foreach p [array names pat] {
        set fac [factor $p $t]
        if {[dict get $pat($p) kind] eq "UniformExcitation"} {
            set d [expr {[dict get $pat($p) dof] - 1}]
            if {$d >= 0 && $d < 6} { lset F $d [expr {[lindex $F $d] - [lindex $mtot $d] * $fac}] }
        } else {
            foreach v [dict get $pat($p) F] d {0 1 2 3 4 5} { lset F $d [expr {[lindex $F $d] + $fac * $v}] }
        }
    }
    return $F
}

# The forces now, one step back and two steps back (for velocities and accelerations), once per change.
proc ::os::state {} {
    variable cacheAt; variable epoch
    if {$cacheAt == $epoch} return
    variable time; variable dtLast; variable F0; variable F1; variable F2; variable C
    geometry
    set F0 [force $time]
    set F1 [force [expr {$time - $dtLast}]]
    set F2 [force [expr {$time - 2 * $dtLast}]]
    set C [compliance]
    set cacheAt $epoch
}

# One of disp, vel, accel of node n: one value per DOF.
proc ::os::motion {n what} {
    variable node; variable nndf; variable fixv; variable reach; variable push; variable rsa; variable dtLast
    variable F0; variable F1; variable F2; variable C
    if {![info exists node($n)]} { error "node $n not found" }
    state
    set out {}
    set f [expr {[info exists fixv($n)] ? $fixv($n) : {}}]
    for {set d 0} {$d < $nndf($n)} {incr d} {
        set u 0.0
        if {$d < 6 && ![lindex [pad $f 6] $d]} {
            if {$what eq "disp"} {
                if {[llength $rsa]} {
                    set u [expr {[lindex $rsa 1] * [shape $n [lindex $rsa 0] [expr {$d + 1}]]}]
                } else {
                    set u [expr {$reach($n) * ($C * [lindex $F0 $d] + [lindex $push $d])}]
                }
            } elseif {$dtLast > 0 && $what eq "vel"} {
                set u [expr {$reach($n) * $C * ([lindex $F0 $d] - [lindex $F1 $d]) / $dtLast}]
            } elseif {$dtLast > 0 && $what eq "accel"} {
                set u [expr {$reach($n) * $C * ([lindex $F0 $d] - 2 * [lindex $F1 $d] + [lindex $F2 $d]) / ($dtLast ** 2)}]
            }
        }
        lappend out $u
    }
    return $out
}

proc ::os::reaction {n} {
    variable node; variable nndf; variable fixv; variable nfix; variable push; variable F0; variable C
    if {![info exists node($n)]} { error "node $n not found" }
    state
    set out {}
    set f [pad [expr {[info exists fixv($n)] ? $fixv($n) : {}}] 6]
    for {set d 0} {$d < $nndf($n)} {incr d} {
        if {$d < 6 && [lindex $f $d]} {
            lappend out [expr {-([lindex $F0 $d] + [lindex $push $d] / $C) / [lindex $nfix $d]}]
        } else { lappend out 0.0 }
    }
    return $out
}

# Mode k's shape at node n, DOF d (1-based).
proc ::os::shape {n k d} {
    variable fixv; variable reach
    geometry
    if {[info exists fixv($n)] && [lindex [pad $fixv($n) 6] [expr {$d - 1}]]} { return 0.0 }
    return [expr {$reach($n) * cos($k * (0.5 * $d + $reach($n)))}]
}

# ---------------------------------------------------------------- elements
proc ::os::nodesOf {type} {
    switch -- $type {
        ShellDKGT - ShellNLDKGT - tri31 - Tri31 { return 3 }
        ShellMITC4 - ShellDKGQ - ShellNLDKGQ - ShellMITC4Thermal - quad - FourNodeTetrahedron - SFI_MVLEM_3D - MVLEM_3D -
        SSPquad - bbarQuad - enhancedQuad - ASDShellQ4 - quadUP { return 4 }
        stdBrick - bbarBrick - SSPbrick { return 8 }
        ShellMITC9 { return 9 }
        default { return 2 }
    }
}

# Element e's per-node differences from its mean displacement, its length and its unit axis.
proc ::os::edef {e} {
    variable ele; variable node
    lassign $ele($e) type nodes
    set us {}
    foreach n $nodes { lappend us [pad [motion $n disp] 6] }
    set mean {0 0 0 0 0 0}
    foreach u $us { foreach v $u d {0 1 2 3 4 5} { lset mean $d [expr {[lindex $mean $d] + $v / [llength $us]}] } }
    set rel {}
    foreach u $us { set r {}; foreach v $u m $mean { lappend r [expr {$v - $m}] }; lappend rel $r }
    set ax {1.0 0.0 0.0}; set L 1.0
    if {[llength $nodes] >= 2} {
        set p [pad $node([lindex $nodes 0]) 3]; set q [pad $node([lindex $nodes 1]) 3]
        set s [expr {sqrt(([lindex $q 0] - [lindex $p 0]) ** 2 + ([lindex $q 1] - [lindex $p 1]) ** 2 + ([lindex $q 2] - [lindex $p 2]) ** 2)}]
        if {$s > 0} { set L $s; set ax {}; foreach a $p b $q { lappend ax [expr {($b - $a) / $s}] } }
    }
    # The deformation: the last node's displacement less the first's.
    set du {}
    foreach a [lindex $us 0] b [lindex $us end] { lappend du [expr {$b - $a}] }
    return [list $rel $L $ax $du]
}

proc ::os::response {e words} {
    variable ele; variable nndf; variable K0
    if {![info exists ele($e)]} { return {} }
    lassign [edef $e] rel L ax du
    set nodes [lindex $ele($e) 1]
    set w0 [lindex $words 0]
    set axial [expr {[lindex $du 0] * [lindex $ax 0] + [lindex $du 1] * [lindex $ax 1] + [lindex $du 2] * [lindex $ax 2]}]
    # The section deformation: axial strain, two curvatures and the twist.
    set sdef [list [expr {$axial / $L}] [expr {[lindex $du 5] / $L}] [expr {[lindex $du 4] / $L}] [expr {[lindex $du 3] / $L}]]
    switch -- $w0 {
        localForce - globalForce - force - forces {
            set out {}
            foreach r $rel n $nodes { foreach v [lrange $r 0 [expr {min(6, $nndf($n)) - 1}]] { lappend out [expr {$K0 * $v}] } }
            return $out
        }
        axialForce { return [expr {$K0 * $axial}] }
        basicForce { set out {}; foreach v $du { lappend out [expr {$K0 * $v}] }; return $out }
        basicDeformation - deformation - deformations { return $du }
        energy { return [expr {0.5 * $K0 * ($axial ** 2)}] }
        integrationPoints { return [list 0.0 [expr {0.1727 * $L}] [expr {0.5 * $L}] [expr {0.8273 * $L}] $L] }
        integrationWeights { return [list [expr {0.05 * $L}] [expr {0.2722 * $L}] [expr {0.3556 * $L}] [expr {0.2722 * $L}] [expr {0.05 * $L}]] }
        Fiber_Strain { lassign $sdef a k; return [list [expr {$a - $k}] [expr {$a - $k / 3}] [expr {$a + $k / 3}] [expr {$a + $k}]] }
        Fiber_Stress_Concrete - Fiber_Stress_Steel {
            set E [expr {$w0 eq "Fiber_Stress_Steel" ? 2.0e11 : 3.0e10}]
            set out {}; foreach s [response $e Fiber_Strain] { lappend out [expr {$E * $s}] }; return $out
        }
        Shear_Force_Deformation { return [list [expr {$K0 * [lindex $du 1]}] [lindex $du 1]] }
        section - material {
            set rest [lrange $words 1 end]
            if {[string is integer -strict [lindex $rest 0]]} { set rest [lrange $rest 1 end] }
            switch -- [lindex $rest 0] {
                deformation - deformations - strain { return $sdef }
                force - forces - stress { set out {}; foreach v $sdef { lappend out [expr {$K0 * $L * $v}] }; return $out }
                stiffness {
                    set out {}
                    for {set i 0} {$i < 4} {incr i} { for {set j 0} {$j < 4} {incr j} { lappend out [expr {$i == $j ? $K0 * $L : 0.0}] } }
                    return $out
                }
                fiber {
                    lassign $rest - y z
                    set eps [expr {[lindex $sdef 0] - $y * [lindex $sdef 1] + $z * [lindex $sdef 2]}]
                    return [list [expr {2.0e11 * $eps}] $eps]
                }
                energy { return [expr {0.5 * $K0 * ($axial ** 2)}] }
                default { return $sdef }
            }
        }
        default { return {} }
    }
}

# ---------------------------------------------------------------- recorders
proc ::os::record {} {
    variable rec; variable time
    foreach id [lsort -integer [array names rec]] {
        set r $rec($id)
        if {[dict get $r dT] > 0 && $time - [dict get $r last] < [dict get $r dT] * (1 - 1e-9)} continue
        dict set rec($id) last $time
        set row {}
        set words [dict get $r words]
        switch -glob -- [dict get $r type] {
            *Node {
                set dofs [dict get $r dofs]
                foreach n [dict get $r nodes] {
                    if {[regexp {^eigen\s*(\d+)$} $words -> k]} {
                        set v {}; foreach d {1 2 3 4 5 6} { lappend v [shape $n $k $d] }
                    } elseif {[lindex $words 0] eq "reaction"} {
                        set v [reaction $n]
                    } elseif {[lindex $words 0] in {vel accel}} {
                        set v [motion $n [lindex $words 0]]
                    } else { set v [motion $n disp] }
                    if {![llength $dofs]} { set dofs [lsearch -all [pad {} [llength $v]] *]; set dofs [lmap d $dofs {expr {$d + 1}}] }
                    foreach d $dofs { lappend row [expr {$d <= [llength $v] ? [lindex $v [expr {$d - 1}]] : 0.0}] }
                }
            }
            *Element { foreach e [dict get $r eles] { lappend row {*}[response $e $words] } }
            *Drift {
                variable node
                set d [expr {[dict get $r dof] - 1}]; set p [expr {[dict get $r perp] - 1}]
                foreach i [dict get $r iNodes] j [dict get $r jNodes] {
                    set h [expr {[lindex [pad $node($j) 3] $p] - [lindex [pad $node($i) 3] $p]}]
                    set du [expr {[lindex [motion $j disp] $d] - [lindex [motion $i disp] $d]}]
                    lappend row [expr {$h == 0 ? 0.0 : $du / $h}]
                }
            }
            default continue
        }
        if {[string match Envelope* [dict get $r type]]} {
            set env [dict get $r env]
            if {![llength $env]} { set env [list $row $row [lmap v $row {expr {abs($v)}}]] }
            if {[llength $row] != [llength [lindex $env 0]]} continue
            lassign $env mn mx ab
            set env [list [lmap a $mn v $row {expr {min($a, $v)}}] [lmap a $mx v $row {expr {max($a, $v)}}] [lmap a $ab v $row {expr {max($a, abs($v))}}]]
            dict set rec($id) env $env
        } elseif {[dict get $r ch] ne ""} {
            if {[dict get $r time]} { set row [linsert $row 0 $time] }
            puts [dict get $r ch] [join $row " "]
        }
    }
}

proc ::os::closeRecorder {id} {
    variable rec
    set r $rec($id)
    set ch [dict get $r ch]
    if {$ch ne ""} {
        foreach row [dict get $r env] { puts $ch [join $row " "] }
        close $ch
    }
    unset rec($id)
}

proc ::os::closeRecorders {} {
    variable rec
    foreach id [array names rec] { closeRecorder $id }
}

# ---------------------------------------------------------------- the model commands
proc wipe {} { ::os::closeRecorders; ::os::clear }

proc model {args} {
    set ndf ""
    foreach {k v} [lrange $args 1 end] {
        if {$k eq "-ndm"} { set ::os::ndm $v } elseif {$k eq "-ndf"} { set ndf $v }
    }
    set ::os::ndf [expr {$ndf ne "" ? $ndf : $::os::ndm == 1 ? 1 : $::os::ndm == 2 ? 3 : 6}]
    return
}

proc node {tag args} {
    set xyz {}; set ndf $::os::ndf
    for {set i 0} {$i < [llength $args]} {incr i} {
        set w [lindex $args $i]
        if {$w eq "-ndf"} { set ndf [lindex $args [incr i]] } elseif {$w eq "-mass"} {
            set m {}; while {$i + 1 < [llength $args] && [::os::isnum [lindex $args $i+1]]} { lappend m [lindex $args [incr i]] }
            set ::os::mass($tag) $m
        } elseif {[string index $w 0] eq "-" && ![::os::isnum $w]} {
            while {$i + 1 < [llength $args] && [::os::isnum [lindex $args $i+1]]} { incr i }
        } else { lappend xyz $w }
    }
    set ::os::node($tag) $xyz
    set ::os::nndf($tag) $ndf
    ::os::touch 1
    return
}

proc fix {tag args} { set ::os::fixv($tag) $args; ::os::touch 1; return }
proc mass {tag args} { set ::os::mass($tag) $args; ::os::touch 1; return }

proc element {type tag args} {
    set n [::os::nodesOf $type]
    set ::os::ele($tag) [list $type [lrange $args 0 [expr {$n - 1}]]]
    ::os::touch 1
    return
}

# Fibre sections run their body (patch, layer and fiber are accepted); other definitions are only accepted.
proc section {type tag args} {
    if {[string match *Fiber* $type] && [llength $args] > 0 && ![::os::isnum [lindex $args end]]} { uplevel 1 [lindex $args end] }
    return
}
foreach cmd {uniaxialMaterial nDMaterial frictionModel geomTransf beamIntegration patch layer fiber
             equalDOF rigidLink rigidDiaphragm groundMotion imposedMotion sp
             constraints numberer system test algorithm rayleigh modalDamping region reactions
             updateMaterialStage setParameter} {
    proc $cmd {args} { return }
}

proc timeSeries {type tag args} { ::os::mkts $tag [list $type {*}$args]; ::os::touch; return }

proc pattern {kind tag args} {
    set p [dict create kind $kind series 0 fact 1.0 F {0 0 0 0 0 0} dof 1]
    set body ""
    if {$kind eq "Plain"} {
        set ser [lindex $args 0]
        if {![info exists ::os::ts($ser)]} { ::os::mkts pattern$tag $ser; set ser pattern$tag }
        dict set p series $ser
        set args [lrange $args 1 end]
    } elseif {$kind eq "UniformExcitation"} {
        dict set p dof [lindex $args 0]
        set args [lrange $args 1 end]
    }
    for {set i 0} {$i < [llength $args]} {incr i} {
        switch -- [lindex $args $i] {
            -fact - -factor { dict set p fact [lindex $args [incr i]] }
            -accel { dict set p series [lindex $args [incr i]] }
            -vel0 - -vel - -disp { incr i }
            default { set body [lindex $args $i] }
        }
    }
    set ::os::pat($tag) $p
    ::os::touch
    if {$body ne ""} {
        set ::os::cur $tag
        set code [catch {uplevel 1 $body} msg]
        set ::os::cur ""
        if {$code} { return -code error $msg }
    }
    return
}

proc load {n args} {
    set p $::os::cur
    set i [lsearch -exact $args -pattern]
    if {$i >= 0} { set p [lindex $args $i+1]; set args [lreplace $args $i $i+1] }
    set args [lsearch -all -inline -not -exact $args -const]
    if {![info exists ::os::pat($p)]} { error "load $n: no load pattern" }
    set F {}
    foreach a [dict get $::os::pat($p) F] v [::os::pad $args 6] { lappend F [expr {$a + $v}] }
    dict set ::os::pat($p) F $F
    ::os::touch
    return
}

# ShallowFoundationGen tag node file condition: writes Foundation_<tag>.tcl, a footing on springs whose
# capacities follow the properties file (a Vesic bearing capacity); it is sourced by the script.
proc ShallowFoundationGen {tag conn file args} {
    set c 0.0; set phi 0.0; set gamma 18000.0; set L 1.0; set B 1.0; set Df 0.0; set q 0.0
    set f [open $file r]
    foreach line [split [read $f] \n] {
        set w [regexp -all -inline {\S+} $line]
        switch -- [lindex $w 0] {
            SoilProp { lassign $w - - c phi gamma }
            FootProp { lassign $w - L B - Df - q }
        }
    }
    close $f
    set t [expr {tan($phi * acos(-1) / 180)}]
    set Nq [expr {exp(acos(-1) * $t) * tan(acos(-1) / 4 + $phi * acos(-1) / 360) ** 2}]
    set Nc [expr {$t > 0 ? ($Nq - 1) / $t : 5.14}]
    set qult [expr {max(1.0, ($c * $Nc + $gamma * $Df * $Nq + 0.5 * $gamma * $B * 2 * ($Nq + 1) * $t) * $L * $B)}]
    set pult [expr {max(1.0, 0.5 * $gamma * $Df ** 2 * $Nq * $B + 2 * $c * $Df * $B)}]
    set tult [expr {max(1.0, $q * $L * $B * $t + $c * $L * $B)}]
    lassign [::os::pad $::os::node($conn) 2] x0 y0
    set base [expr {10000 * $tag}]
    set out [open Foundation_$tag.tcl w]
    puts $out "# Foundation_$tag.tcl: written by the GalveRix OpenSees stand-in (not OpenSees' ShallowFoundationGen)."
    puts $out "uniaxialMaterial PySimple2 [expr {$base + 2}] 1 $pult 0.01 0.0"
    puts $out "uniaxialMaterial TzSimple2 [expr {$base + 3}] 1 $tult 0.01 0.0"
    for {set i 0} {$i < 5} {incr i} {
        set x [expr {$x0 - $L / 2 + $L * $i / 4.0}]
        set top [expr {$base + 100 + $i}]; set gnd [expr {$base + 200 + $i}]
        puts $out "node $top $x $y0"
        puts $out "node $gnd $x [expr {$y0 - 1.0}]"
        puts $out "fix $gnd 1 1 1"
        puts $out "rigidLink beam $conn $top"
        puts $out "uniaxialMaterial QzSimple2 [expr {$base + 10 + $i}] 1 [expr {$qult / 5}] 0.01 0.0"
        puts $out "element zeroLength [expr {$base + $i}] $gnd $top -mat [expr {$base + 10 + $i}] -dir 2"
    }
    puts $out "element zeroLength [expr {$base + 5}] [expr {$base + 200}] [expr {$base + 100}] -mat [expr {$base + 2}] -dir 1"
    puts $out "element zeroLength [expr {$base + 6}] [expr {$base + 204}] [expr {$base + 104}] -mat [expr {$base + 3}] -dir 1"
    close $out
    return
}

# ---------------------------------------------------------------- the analysis commands
proc integrator {args} { set ::os::integ $args; return }
proc analysis {type args} { set ::os::atype $type; return }
proc wipeAnalysis {} { set ::os::atype Static; set ::os::integ {LoadControl 1.0}; return }
# The convergence test of the last step: one iteration, a zero norm (nothing is solved).
proc testIter {} { return 1 }
proc testNorms {} { return {0.0} }

proc analyze {n {dt ""} args} {
    for {set s 0} {$s < $n} {incr s} {
        set ::os::rsa {}
        lassign $::os::integ type a1 a2 a3
        if {![string match Static* $::os::atype] || $type ni {LoadControl DisplacementControl ArcLength}} {
            if {$dt eq ""} { set dt [expr {$::os::dtLast > 0 ? $::os::dtLast : 0.01}] }
            set ::os::time [expr {$::os::time + $dt}]
            set ::os::dtLast $dt
        } elseif {$type eq "DisplacementControl"} {
            # The load factor that moves the controlled DOF by the increment; an offset when no load acts there.
            ::os::state
            set t $::os::time
            set d [expr {$a2 - 1}]
            set slope [expr {([lindex [::os::force [expr {$t + 1.0}]] $d] - [lindex [::os::force $t] $d])}]
            set r [expr {$::os::reach($a1) > 0 ? $::os::reach($a1) : 1.0}]
            if {abs($slope) > 1.0e-30} {
                set ::os::time [expr {$t + $a3 / ($r * $::os::C * $slope)}]
            } else {
                lset ::os::push $d [expr {[lindex $::os::push $d] + $a3 / $r}]
            }
            set ::os::dtLast 0.0
        } else {
            set ::os::time [expr {$::os::time + $a1}]
            set ::os::dtLast 0.0
        }
        ::os::touch
        ::os::record
    }
    return 0
}

proc loadConst {args} {
    foreach p [array names ::os::pat] { set ::os::frozen($p) [::os::factor $p $::os::time] }
    set i [lsearch -exact $args -time]
    if {$i >= 0} { set ::os::time [lindex $args $i+1] }
    ::os::touch
    return
}

proc setTime {t} { set ::os::time $t; ::os::touch; return }
proc getTime {} { return $::os::time }
proc getLoadFactor {p} { return [::os::factor $p $::os::time] }
proc reset {} { set ::os::time 0.0; set ::os::push {0 0 0 0 0 0}; set ::os::rsa {}; ::os::touch; return }
proc record {} { ::os::record; return }

proc remove {what args} {
    set tag [lindex $args 0]
    switch -- $what {
        recorders { ::os::closeRecorders }
        recorder { if {[info exists ::os::rec($tag)]} { ::os::closeRecorder $tag } }
        loadPattern - pattern { array unset ::os::pat $tag; array unset ::os::frozen $tag }
        element { array unset ::os::ele $tag }
        node { foreach v {node nndf fixv mass} { array unset ::os::$v $tag } }
        timeSeries { array unset ::os::ts $tag }
    }
    ::os::touch 1
    return
}

proc recorder {type args} {
    set r [dict create type $type file "" time 0 dT 0 last -1e300 nodes {} eles {} dofs {} iNodes {} jNodes {} dof 1 perp 3 words {} env {} ch ""]
    set list ""
    foreach w $args {
        if {[string index $w 0] eq "-" && ![::os::isnum $w]} {
            set list ""
            switch -- $w {
                -file - -xml - -binary - -dT - -precision - -region - -perpDirn { set list $w }
                -time { dict set r time 1 }
                -node - -ele - -dof - -iNode - -jNode - -nodeRange - -eleRange - -timeSeries { set list $w }
            }
            continue
        }
        if {$list in {-node -ele -dof -iNode -jNode -timeSeries} && ![string is integer -strict $w]} { set list "" }
        switch -- $list {
            -file - -xml - -binary { dict set r file $w; set list "" }
            -dT { dict set r dT $w; set list "" }
            -perpDirn { dict set r perp $w; set list "" }
            -precision { set list "" }
            -region { dict set r nodes [lsort -integer [array names ::os::node]]; dict set r eles [lsort -integer [array names ::os::ele]]; set list "" }
            -node { dict lappend r nodes $w }
            -ele { dict lappend r eles $w }
            -iNode { dict lappend r iNodes $w }
            -jNode { dict lappend r jNodes $w }
            -dof { dict lappend r dofs $w; dict set r dof [lindex [dict get $r dofs] 0] }
            -nodeRange - -eleRange {
                lappend range $w
                if {[llength $range] == 2} {
                    set key [expr {$list eq "-nodeRange" ? "nodes" : "eles"}]
                    for {set i [lindex $range 0]} {$i <= [lindex $range 1]} {incr i} { dict lappend r $key $i }
                    unset range; set list ""
                }
            }
            -timeSeries { }
            default { dict lappend r words {*}$w }
        }
    }
    if {[dict get $r file] ne "" && [regexp {Node$|Element$|Drift$} $type]} { dict set r ch [open [dict get $r file] w] }
    set id [incr ::os::nrec]
    set ::os::rec($id) $r
    return $id
}

# ---------------------------------------------------------------- the queries
proc version {} { return $::os::version }
proc nodeDisp {n {dof ""}} { set u [::os::motion $n disp]; expr {$dof eq "" ? $u : [lindex $u $dof-1]} }
proc nodeVel {n {dof ""}} { set u [::os::motion $n vel]; expr {$dof eq "" ? $u : [lindex $u $dof-1]} }
proc nodeAccel {n {dof ""}} { set u [::os::motion $n accel]; expr {$dof eq "" ? $u : [lindex $u $dof-1]} }
proc nodeReaction {n {dof ""}} { set u [::os::reaction $n]; expr {$dof eq "" ? $u : [lindex $u $dof-1]} }
proc nodeCoord {n {dim ""}} {
    if {![info exists ::os::node($n)]} { error "node $n not found" }
    expr {$dim eq "" ? $::os::node($n) : [lindex $::os::node($n) $dim-1]}
}
proc nodeEigenvector {n k {dof ""}} {
    if {![info exists ::os::node($n)]} { error "node $n not found" }
    if {$k < 1 || $k > [llength $::os::lam]} { error "nodeEigenvector: mode $k was not computed" }
    if {$dof ne ""} { return [::os::shape $n $k $dof] }
    set v {}
    for {set d 1} {$d <= $::os::nndf($n)} {incr d} { lappend v [::os::shape $n $k $d] }
    return $v
}
proc getNodeTags {args} { lsort -integer [array names ::os::node] }
proc getEleTags {args} { lsort -integer [array names ::os::ele] }
proc getFixedNodes {} { lsort -integer [array names ::os::fixv] }
proc eleNodes {e} { lindex $::os::ele($e) 1 }
proc eleForce {e {dof ""}} { set f [::os::response $e globalForce]; expr {$dof eq "" ? $f : [lindex $f $dof-1]} }
proc eleResponse {e args} { ::os::response $e $args }

# eigen [options] n: n ascending values (K / total mass) k^2, no more than the free DOFs.
proc eigen {args} {
    set n [lindex $args end]
    if {![string is integer -strict $n] || $n < 1} { error "eigen: the number of modes must be a positive integer" }
    ::os::geometry
    set free 0
    foreach t [array names ::os::node] {
        set f [expr {[info exists ::os::fixv($t)] ? $::os::fixv($t) : {}}]
        incr free [expr {$::os::nndf($t) - [llength [lsearch -all -exact [lrange $f 0 $::os::nndf($t)-1] 1]]}]
    }
    set n [expr {max(1, min($n, $free))}]
    set w2 [expr {$::os::K0 * max(1, [array size ::os::ele]) / [lindex $::os::mtot 0]}]
    set ::os::lam {}
    for {set k 1} {$k <= $n} {incr k} { lappend ::os::lam [expr {$w2 * $k * $k}] }
    return $::os::lam
}

proc modalProperties {args} {
    set lines {}
    set k 0
    foreach l $::os::lam {
        incr k
        set w [expr {sqrt($l)}]
        lappend lines [format "%d %.6g %.6g %.6g %.6g" $k $l $w [expr {$w / (2 * acos(-1))}] [expr {2 * acos(-1) / $w}]]
    }
    set i [lsearch -exact $args -file]
    if {$i >= 0} {
        set f [open [lindex $args $i+1] w]
        puts $f "# GalveRix OpenSees stand-in (not a solver): mode lambda omega frequency period"
        puts $f [join $lines \n]
        close $f
    }
    if {"-print" in $args} { puts [join $lines \n] }
    if {"-return" in $args} {
        return [dict create eigenLambda $::os::lam eigenOmega [lmap l $::os::lam {expr {sqrt($l)}}]]
    }
    return
}

# responseSpectrumAnalysis ts dir [-mode k] [-scale s]: the displacements become mode k's shape times
# Sa(T) x participation / lambda.
proc responseSpectrumAnalysis {tsTag dir args} {
    set k [llength $::os::lam]; set scale 1.0
    foreach {o v} $args { if {$o eq "-mode"} { set k $v } elseif {$o eq "-scale"} { set scale $v } }
    if {$k < 1 || $k > [llength $::os::lam]} { error "responseSpectrumAnalysis: run eigen first" }
    set l [lindex $::os::lam $k-1]
    set sa [expr {[::os::sval $tsTag [expr {2 * acos(-1) / sqrt($l)}]] * $scale}]
    # With no translational mass command (the elements' own mass only), every node counts as a unit mass.
    foreach unit {0 1} {
        set num 0.0; set den 0.0
        foreach n [array names ::os::node] {
            set m [::os::pad [expr {!$unit && [info exists ::os::mass($n)] ? $::os::mass($n) : {1 1 1}}] 6]
            set num [expr {$num + [lindex $m $dir-1] * [::os::shape $n $k $dir]}]
            foreach d {1 2 3} { set den [expr {$den + [lindex $m $d-1] * [::os::shape $n $k $d] ** 2}] }
        }
        if {$den > 0} break
    }
    set ::os::rsa [list $k [expr {$den > 0 ? $sa * $num / $den / $l : 0.0}]]
    ::os::touch
    return
}

# exit closes the recorder files first.
rename ::exit ::os::_exit
proc exit {{code 0}} { ::os::closeRecorders; ::os::_exit $code }

# ---------------------------------------------------------------- the run: OpenSees [script [args…]]
puts stderr "GalveRix OpenSees stand-in, Version 0.1: accepts OpenSees scripts, does no structural solve."
if {$argc >= 1} {
    set argv0 [lindex $argv 0]
    set argv [lrange $argv 1 end]
    incr argc -1
    if {[catch {uplevel #0 [list source $argv0]} msg]} { puts stderr $msg; exit 1 }
} else {
    if {[catch {uplevel #0 [read stdin]} msg]} { puts stderr $msg; exit 1 }
}
exit 0
