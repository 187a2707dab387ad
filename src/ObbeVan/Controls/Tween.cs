/*
 * Animates a float Value toward a target over DurationMs with easing. A WinForms timer ticking
 * every 15 ms calls Step, which reads a stopwatch restarted by To or Play, so progress follows
 * elapsed time, not tick count. Step, Play and Jump raise Changed.
 */
using System.Diagnostics;
namespace ObbeVan.Controls;
internal sealed class Tween : IDisposable
{
    private readonly Func<double,double> _ease; private float _from,_to;
    private readonly System.Windows.Forms.Timer _timer=new(){Interval=15}; private readonly Stopwatch _clock=new();
    public Tween(float initial,double durationMs,Func<double,double>? ease=null){Value=_from=_to=initial;DurationMs=durationMs;_ease=ease??Easing.Ease;_timer.Tick+=(_,_)=>Step();}
    public event EventHandler? Changed; public float Value{get;private set;} public float Target=>_to; public double DurationMs{get;set;} public bool IsRunning=>_timer.Enabled;
    /// <summary>
    /// Starts from the current Value, so retargeting mid-run continues smoothly; an unchanged
    /// target is ignored and the clock keeps running.
    /// </summary>
    public void To(float target){if(target==_to)return;_from=Value;_to=target;_clock.Restart();_timer.Start();}
    public void Play(float from,float to){Value=_from=from;_to=to;_clock.Restart();_timer.Start();Changed?.Invoke(this,EventArgs.Empty);}
    public void Jump(float value){_timer.Stop();Value=_from=_to=value;Changed?.Invoke(this,EventArgs.Empty);}
    public void Dispose()=>_timer.Dispose();
    /// <summary>
    /// With DurationMs 120 and 60 ms elapsed, t is 0.5; a duration of zero or less finishes on the
    /// first tick, which sets Value exactly to the target.
    /// </summary>
    private void Step(){double t=DurationMs<=0?1:Math.Min(1,_clock.Elapsed.TotalMilliseconds/DurationMs);Value=(float)(_from+(_to-_from)*_ease(t));if(t>=1){Value=_to;_timer.Stop();}Changed?.Invoke(this,EventArgs.Empty);}
}
internal static class Easing
{
    public static double Ease(double t) => CubicBezier(t,.25,.1,.25,1);
    public static double EaseOut(double t) => CubicBezier(t,0,0,.58,1);
    /// <summary>
    /// Solves x(u)=t with up to eight Newton steps from u=t, stopping early when close or the slope
    /// flattens, then returns y(u).
    /// </summary>
    private static double CubicBezier(double t,double x1,double y1,double x2,double y2)
    {
        if(t<=0)return 0; if(t>=1)return 1;
        double u=t;
        for(int i=0;i<8;i++)
        {
            var delta=Bezier(u,x1,x2)-t;
            var slope=BezierSlope(u,x1,x2);
            if(Math.Abs(delta)<1e-5 || Math.Abs(slope)<1e-6)
                break;
            u=Math.Clamp(u - delta/slope,0,1);
        }
        return Bezier(u,y1,y2);
    }
    private static double Bezier(double u,double p1,double p2)=>3*(1-u)*(1-u)*u*p1+3*(1-u)*u*u*p2+u*u*u;
    private static double BezierSlope(double u,double p1,double p2)=>3*(1-u)*(1-u)*p1+6*(1-u)*u*(p2-p1)+3*u*u*(1-p2);
}
