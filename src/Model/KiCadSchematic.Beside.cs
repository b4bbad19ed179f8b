/*
 * Places a passive part next to the chip pin it connects to, and joins facing chip pins with
 * straight wires. Beside tries grid spots around the chip pin's end, nearest first. It takes the
 * first spot where the part stays clear of pieces, wires and labels and Way finds a clear wire,
 * either straight or with four corners. If no spot works, the part is set down nearby without a
 * wire. Across pairs free pins on one net that face each other in line, and wires the shortest
 * gaps first.
 */
using System.Windows;
using PcbTrace.Infrastructure;

namespace PcbTrace.Model;

public static partial class KiCadSchematic
{
    sealed partial class Layout
    {
        private void Beside(Cluster cluster,Part passive,string chipPin,string pin,bool labelled)
        {
            // Picks the chip end that shows chipPin, preferring ends whose unit is not 0; First
            // throws if no piece other than the passive has that pin visible.
            var (chip,spot,end,outward)=cluster.Pieces.Where(p=>p.Part!=passive)
                .SelectMany(p=>Ends(p).Where(e=>e.Spot.Pins.Any(s=>s.Number==chipPin)&&!e.Spot.Pin.Hidden).Select(e=>(P:p,E:e.Spot,At:e.End,Out:e.Outward)))
                .OrderBy(x=>x.E.Pin.Unit==0).First();
            string net=spot.Net!;
            var own=symbols[passive].Pins.First(s=>s.Number==pin);
            // Finds the turn that makes the passive's pin point back at the chip; if none of the
            // four turns does, FirstOrDefault leaves it at 0.
            int turn=new[]{0,90,180,270}.FirstOrDefault(t=>Outward(own.Angle+t)==-outward);
            Vector off=(Vector)Turned(own.End,turn);
            // Swapping the components gives the sideways direction for an axis-aligned outward,
            // e.g. (1,0) becomes (0,1).
            var across=new Vector(outward.Y,outward.X);
            // One grid step each way releases it clear of the stub and the pin's own name.
            double along=labelled?Snap(Grid+TextLength(net)):0;
            double nearest=labelled?along+Grid:Grid;
            // k = 0,1,2,3,4 maps to asides 0,1,-1,2,-2, out to ±40; spots are ordered by total
            // grid distance, then by smaller aside, then negative side first.
            var spots=Enumerable.Range(0,81).Select(k=>(k+1)/2*(k%2==0?-1:1))
                .SelectMany(aside=>Enumerable.Range(0,MostSteps),(aside,step)=>new{aside,step})
                .OrderBy(a=>a.step+Math.Abs(a.aside)).ThenBy(a=>Math.Abs(a.aside)).ThenBy(a=>a.aside)
                .Select(a=>(Up:nearest+a.step*Grid,Across:a.aside*Grid)).ToList();
            var wired=New(passive,1,turn,new HashSet<string>{pin});
            foreach(var (up,sideways) in spots)
            {
                var at=end+outward*up+across*sideways;
                // Shifting by the turned pin end puts the passive's pin exactly on the spot.
                wired.At=at-off;
                if(cluster.Pieces.Any(p=>Overlap(p.Padded,wired.Padded)))continue;
                // A corner left on a wire that is already there would join straight onto it.
                if(cluster.Routes.Any(r=>Along(r.Corners).Any(q=>Inside(wired.Area,q))))continue;
                if(cluster.Labels.Any(l=>Overlap(LabelArea(l),wired.Area)))continue;
                // Only a spot straight out from the pin gets a straight wire; a bent wire must
                // first rise past the label text when labelled.
                var way=Way(cluster,net,end,outward,at,sideways==0,labelled?along+Fine:Grid,wired);
                if(way==null)continue;
                cluster.Pieces.Add(wired);
                cluster.Routes.Add(new(){Net=net,Corners=way});
                wired.Wired.Add(pin);chip.Wired.Add(spot.Pin.Number);
                // The label sits one grid step out from the chip pin, unless the same net already
                // has a label at that key.
                if(labelled&&!cluster.Labels.Any(l=>l.Net==net&&Key(l.At)==Key(end+outward*Grid)))
                    cluster.Labels.Add(new(net,end+outward*Grid,outward));
                return;
            }
            // Nothing open, so set it down close by without a wire.
            var labelledPiece=New(passive,1,turn,null);
            var area=PinLabelArea(chip,spot,end,outward);
            foreach(var (up,sideways) in spots)
            {
                // Sits 5.08 further out; if no spot is clear, the last one tried is kept.
                labelledPiece.At=end+outward*(up+5.08)+across*sideways-off;
                if(!cluster.Pieces.Any(p=>Overlap(p.Padded,labelledPiece.Padded))&&!Overlap(area,labelledPiece.Padded))break;
            }
            cluster.Pieces.Add(labelledPiece);
        }

        // The corners it would run along: straight on when in line, otherwise round.
        private List<Point>? Way(Cluster cluster,string net,Point from,Vector outward,Point to,bool inLine,double nearest,Piece passive)
        {
            // The passive is not in the cluster yet, so it is added here for the clearance check.
            var grip=cluster.Pieces.Append(passive).ToList();
            if(inLine)return Clear(new List<Point>()
                {
                    from,
                    to
                },net,grip,cluster.Routes,cluster.Labels)?new()
                {
                    from,
                    to
                }:null;
            // diag is the dot product, i.e. how far the target lies along outward; the bend must
            // rise less than that, so a target no farther than nearest gives null.
            var diag=(to-from)*outward;
            for(double raise=nearest;raise<diag-1e-6;raise+=Fine)
            {
                var rise=from+outward*raise;
                // From the pin the wire rises by raise, crosses sideways to the target's line,
                // then runs outward to the target.
                var way=new List<Point>(4)
                {
                    from,
                    rise,
                    rise+(to-from)-outward*diag,
                    to
                };
                if(Clear(way,net,grip,cluster.Routes,cluster.Labels))return way;
            }
            return null;
        }

        /// <summary>Each connection left free, tying one chip's pin to another's facing it by a straight line.</summary>
        private void Across(List<Piece> pieces,List<Route> routes,List<WireLabel> labels)
        {
            // Only non-passives, or passives with more than one unit, offer ends, and only ends
            // that have a net, are visible and are not wired yet.
            var free=pieces.Where(p=>!PassiveKinds.Contains(p.Part.Kind)||symbols[p.Part].Units>1)
                .SelectMany(p=>Ends(p).Where(e=>e.Spot.Net!=null&&!e.Spot.Pin.Hidden&&!p.Wired.Contains(e.Spot.Pin.Number))
                    .Select(e=>(P:p,E:e.Spot,At:e.End,Out:e.Outward))).ToList();
            // Keeps pairs on one net on different pieces facing opposite ways, with B straight
            // ahead of A. Each pair appears in both orders, and the shortest gap comes first.
            var pairs=free.SelectMany(a=>free,(a,b)=>(A:a,B:b)).Where(a=>!ReferenceEquals(a.A.P,a.B.P)
                && a.A.E.Net==a.B.E.Net && a.A.Out==-a.B.Out)
                .Select(a=>(Pair:a,Gap:a.B.At-a.A.At)).Where(a=>Math.Abs(Vector.CrossProduct(a.Gap,a.Pair.A.Out))<1e-6
                    && Vector.Multiply(a.Gap,a.Pair.A.Out)>0)
                .OrderBy(a=>a.Gap.Length).ThenBy(a=>a.Pair.A.P.Part.Name).ThenBy(a=>a.Pair.A.E.Pin.Number).Select(a=>(a.Pair.A,a.Pair.B))
                .ToList();
            var tied=new HashSet<(Piece,string)>();
            foreach(var (first,second) in pairs)
            {
                // A pin already tied takes no second wire, which also drops the reversed copy of
                // each pair.
                if(tied.Contains((first.P,first.E.Pin.Number))||tied.Contains((second.P,second.E.Pin.Number)))continue;
                var net=first.E.Net!;
                List<Point> way=new(2)
                {
                    first.At,
                    second.At
                };
                // Pins are marked wired before Clear runs and unmarked if the line is blocked.
                first.P.Wired.Add(first.E.Pin.Number);
                second.P.Wired.Add(second.E.Pin.Number);
                if(!Clear(way,net,pieces,routes,labels)){first.P.Wired.Remove(first.E.Pin.Number);second.P.Wired.Remove(second.E.Pin.Number);continue;}
                tied.Add((first.P,first.E.Pin.Number));tied.Add((second.P,second.E.Pin.Number));
                routes.Add(new(){Net=net,Corners=way});
                // A label goes one grid step out from the first pin unless NamedByKiCad holds for
                // the net and _onNet lists at most two entries for it.
                if(!NamedByKiCad(net)||_onNet[net].Count>2)labels.Add(new(net,first.At+first.Out*Grid,first.Out));
            }
        }
    }
}
