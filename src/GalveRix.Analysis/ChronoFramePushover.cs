namespace GalveRix.Analysis;

using System.Text.Json.Nodes;

/// <summary>
/// The Chrono frame pushover: the study is translated into a "framePushover" input block with its section
/// hinges, and the raw push the solver returns is turned into the pushover curve's peak, yield and ultimate
/// point, its events, its hinges and, for a cyclic push, its dissipated energy.
/// </summary>
public static class ChronoFramePushover
{
  public static bool UsesChrono( FeaProject p, string? studyType, int? studyId )
  {
    return ModelTranslator.FindStudy( p, studyType, studyId )?.Options?.Solver == "chrono";
  }

  public static Translation Translate( FeaProject p, int? studyId )
  {
    FeaStudy? study = ModelTranslator.FindStudy( p, "FramePushover", studyId );
    if ( study is null ) {
      return new Translation( new JsonObject(), [ "The model has no Frame Pushover study." ],
        Array.Empty<string>(), new StudyInfo( null, "Frame pushover", "FramePushover" ) );
    }

    StudyInfo info = new( study.Id, study.Name, "FramePushover" );

    // The model and its loads go through the shared static translation; its solver keys are dropped below.
    Translation t = ModelTranslator.Translate( p, "Static", study.Id, null );
    List<string> errors = t.Errors.ToList();
    List<string> warnings = t.Warnings.ToList();
    if ( errors.Count > 0 ) {
      return t with { Errors = errors, Study = info };
    }

    StudyOptions o = study.Options ?? new StudyOptions();
    JsonObject input = t.Input;
    input[ "analysis" ] = "framepushover";
    // The static translation's solver keys are removed so only the framePushover settings reach
    // the bridge.
    input.Remove( "solver" );
    input.Remove( "openSees" );

    JsonObject fp = new() {
      [ "direction" ] = o.PushDirection == "Y" ? "Y" : "X",
      [ "pattern" ] = o.PushPattern == "uniform" ? "uniform" : "triangular",
      [ "targetDrift" ] = o.TargetDrift is double td && td > 0 ? o.TargetDrift : 0.02,
      [ "steps" ] = o.LoadSteps is int ps && ps > 0 ? o.LoadSteps : 100
    };
    if ( o.PushCyclic == true ) {
      double[] amp = o.PushAmplitudes is { Count: > 0 } pa ? [ .. pa ] : [ 0.0025, 0.005, 0.01, 0.015, 0.02 ];
      fp[ "cyclic" ] = new JsonObject {
        [ "amplitudes" ] = new JsonArray( amp.Select( x => ( JsonNode? )x ).ToArray() ),
        [ "cycles" ] = o.PushCycles is int c && c > 0 ? o.PushCycles : 2
      };
    }
    if ( o.Fiber?[ "controlNode" ] is JsonValue cv && cv.TryGetValue<int>( out int controlNode ) ) {
      fp[ "controlNode" ] = controlNode;
    }
    input[ "framePushover" ] = fp;

    // Each member with a plastic capacity becomes a section hinge.
    JsonObject? hinges = ChronoFrameHinges.Build( p, o, input, warnings );
    // A null result and an empty hinge list both leave the frame elastic.
    if ( hinges?[ "hinges" ] is not JsonArray { Count: > 0 } ) {
      warnings.Add( "The frame pushover found no member with a plastic capacity (steel profiles, or RC members with their fibre sections): the frame stays elastic." );
    }
    if ( hinges is not null ) {
      input[ "frameHinges" ] = hinges;
    }

    // Fibre (MVLEM) wall panels are an OpenSees feature: called out, not refused.
    if ( o.Fiber?[ "walls" ] is not null ) {
      warnings.Add( "Chrono models the walls as elastic shells: their fibre (MVLEM) panels need the OpenSees solver." );
    }

    return new Translation( input, errors, warnings, info );
  }
  /// <summary>
  /// The bridge returns the raw displacements and base shears: the peak, the yield and ultimate points, the
  /// energy and the warnings are derived from them.
  /// </summary>
  public static string Finish( string output )
  {
    JsonObject result = JsonNode.Parse( output )!.AsObject();
    // A failed run, or one without a framePushover block, passes through untouched.
    if ( result[ "ok" ]?.GetValue<bool>() != true || result[ "framePushover" ] is not JsonObject fpo ) {
      return output;
    }

    List<double> disp = [ .. fpo[ "displacement" ]!.AsArray().Select( x => x!.GetValue<double>() ) ];
    List<double> shear = [ .. fpo[ "baseShear" ]!.AsArray().Select( x => x!.GetValue<double>() ) ];
    // At least two points are needed because the stiffness reads the second one.
    if ( disp.Count < 2 ) {
      return new JsonObject {
        [ "ok" ] = false,
        [ "message" ] = "The frame pushover did not converge at its first step (is the frame stable under its gravity loads?)."
      }.ToJsonString();
    }

    double height = fpo[ "height" ]!.GetValue<double>();
    bool cyclic = fpo[ "cyclic" ]?.GetValue<bool>() ?? false;
    bool stopped = fpo[ "stopped" ]?.GetValue<bool>() ?? false;

    // The peak: the maximum of the push (or of its cycle envelope).
    int peak = 0;
    // The peak is taken by absolute shear, and ties keep the earliest step.
    for ( int i = 1; i < shear.Count; i++ ) {
      if ( Math.Abs( shear[ i ] ) > Math.Abs( shear[ peak ] ) ) {
        peak = i;
      }
    }
    fpo[ "peak" ] = new JsonObject { [ "shear" ] = shear[ peak ], [ "displacement" ] = disp[ peak ] };

    // End of the monotonic part: 20 % fall of the shear past the peak.
    int end = shear.Count - 1;
    bool strength = false;
    for ( int i = peak + 1; i < shear.Count; i++ ) {
      // Only the first step at or below 80 % of the peak counts. If none falls that far, the last
      // step ends the curve and the ultimate reason is "end".
      if ( shear[ i ] <= 0.8 * shear[ peak ] ) {
        end = i;
        strength = true;
        break;
      }
    }

    // Energy dissipated by a cyclic push: the trapezoidal area along the whole (displacement, shear) path.
    if ( cyclic ) {
      double energy = 0;
      for ( int i = 1; i < shear.Count; i++ ) {
        energy += 0.5 * ( shear[ i ] + shear[ i - 1 ] ) * ( disp[ i ] - disp[ i - 1 ] );
      }
      fpo[ "energy" ] = energy;
    } else {
      fpo.Remove( "cyclic" );
    }

    // Yield: equal-energy idealization of the monotonic curve - an elastic-perfectly-plastic line with the
    // curve's initial stiffness, its plastic force chosen so the two enclose the same area up to the
    // end-of-monotonic point; the yield is where the two cross.
    double energyToEnd = 0;
    for ( int i = 1; i <= end; i++ ) {
      energyToEnd += 0.5 * ( shear[ i ] + shear[ i - 1 ] ) * ( disp[ i ] - disp[ i - 1 ] );
    }
    // Secant stiffness from the origin to the first recorded step stands in for the initial
    // stiffness.
    double ke0 = disp[ 1 ] > 0 ? shear[ 1 ] / disp[ 1 ] : 0;
    double uPoint = disp[ end ];
    // With ke0 = 0 this is not finite, so the guard below must test ke0 before the result is used.
    double discriminant = uPoint * uPoint - 2 * energyToEnd / ke0;
    // A cyclic push gets no yield or ultimate point, and neither does a curve too weak to close
    // the equal-energy area.
    if ( !cyclic && ke0 > 0 && uPoint > 0 && discriminant >= 0 ) {
      // Equal-energy solution: an elastic-perfectly-plastic line with stiffness k and force Fy
      // encloses Fy·u − Fy²/(2k) up to u, and this is the smaller root. For example, k = 1000, u =
      // 0.1 and area 4 give a discriminant of 0.002 and Fy ≈ 55.28, at displacement ≈ 0.0553.
      double yieldShear = ke0 * ( uPoint - Math.Sqrt( discriminant ) );
      double yieldDisp = yieldShear / ke0;
      fpo[ "yield" ] = new JsonObject { [ "displacement" ] = yieldDisp, [ "shear" ] = yieldShear };
      fpo[ "ultimate" ] = new JsonObject {
        [ "displacement" ] = uPoint,
        [ "ductility" ] = yieldDisp > 0 ? uPoint / yieldDisp : 0,
        [ "reached" ] = strength,
        [ "reason" ] = strength ? "strength" : "end"
      };
    }

    // Each event gets the displacement of its step; each hinge gets the fields the shared post-treatment reads.
    JsonArray events = fpo[ "events" ] as JsonArray ?? [];
    foreach ( JsonNode? e in events ) {
      if ( e is JsonObject ev ) {
        // An event step past the recorded points is clamped to the last one, so indexing stays in
        // range.
        ev[ "displacement" ] = disp[ Math.Min( ev[ "step" ]!.GetValue<int>(), disp.Count - 1 ) ];
      }
    }
    JsonArray hingeList = fpo[ "hinges" ] as JsonArray ?? [];
    foreach ( JsonNode? h in hingeList ) {
      if ( h is JsonObject hinge ) {
        // A yielded hinge gets a small nonzero phiY and any other hinge gets null.
        hinge[ "phiY" ] = ( hinge[ "yielded" ]?.GetValue<bool>() ?? false ) ? 1e-9 : null;
        hinge[ "lh" ] = 1;
        hinge[ "model" ] = "chrono";
        hinge.Remove( "yielded" );
        hinge.Remove( "node" );
      }
    }
    fpo[ "solver" ] = "chrono";
    fpo.Remove( "ultimateStop" );

    // A hinge yielded under the gravity loads alone: a member too weak for the combination of the study.
    JsonArray warnings = result[ "warnings" ] as JsonArray ?? [];
    // Step 0 is the gravity-only state, so any event there is a hinge that yielded before the
    // push.
    int preYield = ( fpo[ "events" ] as JsonArray ?? [] ).Count( e => e?[ "step" ]?.GetValue<int>() == 0 );
    if ( preYield > 0 ) {
      warnings.Add( $"{preYield} plastic hinge{( preYield == 1 ? "" : "s" )} already yield under " +
        "the gravity loads alone: those members are too weak for them (check the design and the load combination of the study)." );
    }
    if ( stopped ) {
      // Drift is the last displacement over the height. For example, 0.06 over 3 prints "2.00".
      warnings.Add( "The push stopped at " +
        ( 100 * disp[ ^1 ] / height ).ToString( "0.00" ) +
        " % drift: the analysis did not converge (the frame has probably reached its capacity)." );
    }
    result[ "warnings" ] = warnings;
    return result.ToJsonString();
  }
}
