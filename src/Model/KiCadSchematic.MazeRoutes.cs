using System.Windows;

namespace PcbTrace.Model;

public static partial class KiCadSchematic
{
  sealed partial class Layout
  {
    sealed partial class Maze
    {
      // Everything, laid once: parts must never lie on wires or labels.
      void Stands()
      {
        foreach (var piece in _pieces)
        {
          var body = _layout.Body(piece);
          body.Inflate(1, 1);
          Block(body, Everyone);
          foreach (var area in Boxes(piece.Symbol, piece.Unit, piece.Part, piece.Turn))
            Block(Rect.Offset(area, (Vector)piece.At), Everyone);
          foreach (var (spot, end, outward) in _layout.Ends(piece))
          {
            // The pin's own line, from its end in to the body, is kept clear of wires.
            if (!spot.Pin.Hidden)
              for (var d = 1; d <= 16; d++)
              {
                var point = end - outward * (d * Fine);
                if (Inside(body, point)) break;
                var c = Cell(Key(point));
                // Marking -1 blocks the pin's line for every network, including the pin's own, so
                // wires only meet the pin at its end.
                if (c >= 0) _owner[c] = Everyone;
              }
            var net = spot.Net;
            // Pins already wired get no label zone.
            if (net != null && !piece.Wired.Contains(spot.Pin.Number))
            {
              var id = Id(net);
              Block(Clear(_layout.PinLabelArea(piece, spot, end, outward)), id);
              for (var d = 1; d <= 2; d++)
              {
                // The grid point the pin's own wire laps over is the network's,
                // or a label turned to fit another pin would cover it.
                var c = Cell(Key(end + outward * (d * Fine)));
                if (c >= 0) Own(c, id);
              }
            }
          }
        }
        foreach (var label in _labels)
        {
          var id = Id(label.Net);
          Block(Clear(LabelArea(label)), id);
          // The label's own point is on its network: a wire that ends there is not
          // blocked from doing so just because of the clear zone around the text.
          var c = Cell(Key(label.At));
          if (c >= 0) Own(c, id);
        }
      }

      /// <summary>
      /// Releases every point held by this network; points shared with another (-1) stay blocked.
      /// </summary>
      public void Free(string net)
      {
        var id = Id(net);
        for (var c = 0; c < _owner.Length; c++)
          if (_owner[c] == id) _owner[c] = 0;
      }

      public void Wires()
      {
        Array.Clear(_wireNet);
        Array.Clear(_axes);
        Array.Clear(_legs);
        foreach (var route in _routes)
        {
          var id = Id(route.Net);
          var cells = Along(route.Corners).Select(p => Cell(Key(p))).ToList();
          for (var i = 1; i < cells.Count; i++)
          {
            // Neighbouring cells along a row differ by 1 and along a column by the grid width, so
            // a difference of 1 marks a horizontal step (axis 1) and anything else a vertical one
            // (axis 2).
            var axis = Math.Abs(cells[i] - cells[i - 1]) == 1 ? 1 : 2;
            Wire(cells[i - 1], id, axis);
            Wire(cells[i], id, axis);
          }
        }
      }

      void Wire(int c, int id, int axis)
      {
        if (c < 0) return;
        // A point shared by two networks is marked -1, so it matches no network and is never taken
        // for a clean crossing.
        _wireNet[c] = _wireNet[c] == 0 || _wireNet[c] == id ? id : -1;
        _axes[c] |= (byte)axis;
        // Both ends of every step count a leg, so a wire running straight through a point gives it
        // exactly 2 legs, which is what a crossing needs.
        _legs[c]++;
      }

      static Rect Clear(Rect area)
      {
        area.Inflate(0.635, 0.635);
        return area;
      }

      /// <summary>
      /// A point claimed by two different networks becomes -1, which blocks it for every network; 0
      /// stays free.
      /// </summary>
      void Own(int c, int id) => _owner[c] = _owner[c] == 0 || _owner[c] == id ? id : Everyone;

      // Everything drawn occupies whole squares: the search steps between the lines
      // it is allowed to follow and cannot go between two of them.
      void Block(Rect area, int id)
      {
        // The loop bounds round outward so no grid line touching the area is missed; Inside then
        // keeps only the points really within it.
        for (var j = (long)Math.Floor(area.Top / Fine); j <= (long)Math.Ceiling(area.Bottom / Fine); j++)
          for (var i = (long)Math.Floor(area.Left / Fine); i <= (long)Math.Ceiling(area.Right / Fine); i++)
          {
            var c = Cell((i, j));
            if (c >= 0 && Inside(area, At(c))) Own(c, id);
          }
      }

      // Another net's wire is crossed only where it runs straight through, across
      // this step's line, away from any pin.
      bool Crossing(int c, int id, int axis) =>
        _wireNet[c] > 0 && _wireNet[c] != id && _legs[c] == 2 && _axes[c] != 3 && _axes[c] != axis && _pins[c] == null;

      // A net's wires, named as a whole: the wires it already has pulled together
      // first, then every further end one at a time back to the group.
      public List<Route>? Join(string net, List<PinEnd> ends, List<List<Route>> groups)
      {
        var id = Id(net);
        var tree = new HashSet<int>();
        var starts = new List<(int, int)>();
        var remaining = ends.ToList();
        var existing = groups.Select(g => g.Select(r => r.Corners).SelectMany(Along)
          .Select(p => Cell(Key(p))).Where(c => c >= 0).ToHashSet()).ToList();
        var added = new List<Route>();

        // The net already holds wires: the largest group of them is the start.
        if (existing.Count > 0)
        {
          var group = existing.OrderByDescending(g => g.Count).First();
          existing.Remove(group);
          Tree(group);
        }
        // Otherwise the first end starts the search, leaving along its own way out.
        else
        {
          var start = remaining[0];
          remaining.RemoveAt(0);
          starts.Add((Cell(Key(start.End)), start.Out));
        }

        while (remaining.Count + existing.Count > 0)
        {
          // Raising the stamp invalidates every earlier goal and seen mark at once, without
          // clearing the arrays.
          _stamp++;
          var boxes = new List<(int, int, int, int)>();
          for (var i = 0; i < remaining.Count; i++)
          {
            var c = Cell(Key(remaining[i].End));
            if (c >= 0)
            {
              // The goal index is stored on the cell, so the path's last point says which end was
              // reached and can be removed by index.
              _goal[c] = i;
              _goalSeen[c] = _stamp;
              boxes.Add((c % _w, c / _w, c % _w, c / _w));
            }
          }
          // Each group still apart is a goal too, marked -2 - g, over the points
          // where the net's own wire lies.
          for (var g = 0; g < existing.Count; g++)
          {
            // The box starts inverted; if no point of the group qualifies it stays so and the test
            // below leaves it out.
            var box = (int.MaxValue, int.MaxValue, int.MinValue, int.MinValue);
            foreach (var c in existing[g])
              if (_pins[c] == null && _wireNet[c] == id)
              {
                // Groups are encoded as -2 - g so they never clash with end indices (0 and up); g
                // = 0 gives -2, g = 1 gives -3.
                _goal[c] = -2 - g;
                _goalSeen[c] = _stamp;
                box = (Math.Min(box.Item1, c % _w), Math.Min(box.Item2, c / _w),
                       Math.Max(box.Item3, c % _w), Math.Max(box.Item4, c / _w));
              }
            if (box.Item1 <= box.Item3)
              boxes.Add(box);
          }
          var path = Search(id, starts, boxes);
          if (path == null) return null;
          var goal = _goal[path[^1]];
          added.Add(new Route { Net = net, Corners = Corners(path) });
          if (goal >= 0) remaining.RemoveAt(goal);
          else
          {
            var done = existing[-2 - goal];
            existing.Remove(done);
            Tree(done);
          }
          // Once the tree holds wire, starting states on pins go, since a pin may only be left by
          // its own way out and that end is already joined.
          starts.RemoveAll(s => _pins[s.Item1] != null);
          Tree(path);
          for (var i = 1; i < path.Count; i++)
          {
            var axis = Math.Abs(path[i] - path[i - 1]) == 1 ? 1 : 2;
            Wire(path[i - 1], id, axis);
            Wire(path[i], id, axis);
          }
        }
        return added;

        void Tree(IEnumerable<int> cells)
        {
          foreach (var cell in cells)
            if (_pins[cell] == null && tree.Add(cell) && (_wireNet[cell] == 0 || _wireNet[cell] == id))
              for (var d = 0; d < 4; d++) starts.Add((cell, d));
        }
      }

      // Lowest cost first, over a grid point and the way the wire came in: each
      // step has a price, turning costs more, and crossing a wire more still, but
      // it is done when it is the only way through.
      List<int>? Search(int id, List<(int, int)> starts, List<(int, int, int, int)> boxes)
      {
        // The grid distance to the nearest goal box.
        int Guess(int at)
        {
          int cx = at % _w, cy = at / _w;
          var best = int.MaxValue;
          foreach (var b in boxes)
            best = Math.Min(best, Math.Max(0, Math.Max(b.Item1 - cx, cx - b.Item3))
              + Math.Max(0, Math.Max(b.Item2 - cy, cy - b.Item4)));
          return best;
        }
        bool IsGoal(int c) => _goalSeen[c] == _stamp;
        var queue = new PriorityQueue<int, int>();
        foreach (var (point, from) in starts)
          if (point >= 0)
          {
            var key = point * 4 + from;
            _cost[key] = 0;
            _back[key] = -1;
            _seen[key] = _stamp;
            queue.Enqueue(key, Guess(point));
          }
        while (queue.TryDequeue(out var key, out var priority))
        {
          var cell = key / 4;
          var from = key % 4;
          var cost = _cost[key];
          // A state queued again with a lower cost leaves its older, higher entry behind; that
          // entry's priority no longer matches the stored cost.
          if (priority > cost + Guess(cell))
          {
            // A stale copy of a state is not expanded: a fresher one is queued already.
            continue;
          }
          // A start lying on a goal is not a finished path: at least one step must be taken first.
          if (_back[key] >= 0 && IsGoal(cell))
          {
            var path = new List<int>();
            // The back links end at -1, set on each start state.
            for (var k = key; k >= 0; k = _back[k]) path.Add(k / 4);
            path.Reverse();
            return path;
          }
          // On another net's wire, reached by a step, the search only goes straight
          // on across it.
          var across = _back[key] >= 0 && _wireNet[cell] != 0 && _wireNet[cell] != id;
          var pin = _pins[cell];
          for (var d = 0; d < 4; d++)
          {
            // Straight back along the way it came: such a corner is never the
            // solution.
            if (d == Opposite(from)) continue;
            // On a foreign wire the step in was a crossing, so only the same direction may follow;
            // a turn there would join the two nets.
            if (across && d != from) continue;
            // A pin's own way out, no other: leaving any other way would mean bare
            // wire there, against what the symbol says.
            if (pin != null && d != pin.Out) continue;
            var next = Next(cell, d);
            if (next < 0) continue;
            // A step costs 1, and 4 more where it turns.
            var step = StepCost + (d != from ? BendCost : 0);
            // Directions 0 and 1 share one axis and 2 and 3 the other, matching the bits set in
            // Wire.
            var axis = d < 2 ? 1 : 2;
            // A goal is reached without the checks below, but a pin only head-on,
            // against its own way out.
            if (IsGoal(next))
            {
              var arrived = _pins[next];
              if (arrived != null && d != Opposite(arrived.Out)) continue;
            }
            else
            {
              // What a pin, a body or another net's label holds, the search does
              // not reach.
              if (_pins[next] != null || _owner[next] != 0 && _owner[next] != id) continue;
              // A wire already there is passed only by a clean crossing, and that
              // costs 3 more.
              if (_wireNet[next] != 0)
              {
                if (_wireNet[next] == id || !Crossing(next, id, axis)) continue;
                step += CrossCost;
              }
              // Running alongside another net's wire costs 2 for each side it lies on.
              foreach (var s in Sides[d])
              {
                var near = Next(next, s);
                if (near >= 0 && _wireNet[near] != 0 && _wireNet[near] != id && (_axes[near] & axis) != 0)
                  step += BesideCost;
              }
            }
            var reached = cost + step;
            var nextKey = next * 4 + d;
            // A state already reached in this search at no greater cost is not queued again.
            if (_seen[nextKey] == _stamp && reached >= _cost[nextKey]) continue;
            _cost[nextKey] = reached;
            _back[nextKey] = key;
            _seen[nextKey] = _stamp;
            queue.Enqueue(nextKey, reached + Guess(next));
          }
        }
        return null;
      }

      // Only where the route turns, with both its ends.
      List<Point> Corners(List<int> path)
      {
        List<Point> corners = [At(path[0])];
        for (var i = 1; i < path.Count - 1; i++)
        {
          // A point is a corner when the step into it differs from the step out of it; straight
          // runs add nothing.
          if (path[i] - path[i - 1] != path[i + 1] - path[i]) corners.Add(At(path[i]));
        }
        corners.Add(At(path[^1]));
        return corners;
      }
    }
  }
}
