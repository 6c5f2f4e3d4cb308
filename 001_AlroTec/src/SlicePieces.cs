/*
 * Reshapes an authored native mesh into an animated slash. SliceGeometry maps each native vertex
 * to normalized coordinates along and across the slash, then bends them into an arc, notched arc,
 * shards, spiral or straight strip according to a SliceShape. The derived layout is cached
 * statically per mesh and shape. Draw is called repeatedly with a reveal fraction that clips
 * triangles along the slash and a progress value that pushes shards outward; once the slash is
 * fully revealed, later calls move vertices instead of rebuilding. SliceX turns option strings
 * into a SliceShape and chooses the effect's orientation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace AlroTec
{
    /// <summary>
    /// Style numbers used by SliceGeometry: 0 arc, 1 notched arc, 2 shards, 3 spiral, 4 straight.
    /// The defaults match SliceX.Shape's fallbacks.
    /// </summary>
    internal sealed class SliceShape
    {
        internal int Style;
        internal int Fragments = 7;
        internal int Cutouts;
        internal float Radius = 1.8f;
        internal float Width = 0.75f;
        internal float Arc = 130f;
        internal float Spread = 0.65f;
        internal float Turns = 1.25f;
        internal float Length = 4f;
    }

    internal sealed class SliceGeometry
    {
        private const float Deg=Mathf.Deg2Rad, PI=Mathf.PI;
        private readonly SliceShape _shape;
        private readonly Vector3[] _source;
        private readonly Vector2[] _uv;
        private readonly int[] _indices;
        private readonly float[] _u;
        private readonly float[] _v;
        private readonly float _nativeWidth;
        /// <summary>
        /// Every native vertex for every piece, shaped at progress 0; piece p's copy starts at p
        /// times the native vertex count.
        /// </summary>
        private readonly Vertex[] _points;
        private readonly Vector3[] _pieceDirections;
        /// <summary>
        /// Rest positions of the fully revealed shard mesh with the spread offset removed.
        /// </summary>
        private Vector3[] _completeVertices;
        private bool _complete;
        internal readonly float NativeRadius;
        private readonly Vertex[] _polygon = new Vertex[4];
        private readonly List<Vector3> _vertices = new List<Vector3>();
        private readonly List<Vector2> _texture = new List<Vector2>();
        private readonly List<int> _triangles = new List<int>();
        /// <summary>
        /// Piece index of each output vertex, parallel to _vertices, so shards can be moved after
        /// the mesh is built.
        /// </summary>
        private readonly List<int> _vertexPieces = new List<int>();
        /// <summary>
        /// Arrays taken from a cached template are shared between instances, not copied.
        /// TemplateOrder keeps insertion order for eviction.
        /// </summary>
        private static readonly Dictionary<string,Template> Templates =
            new Dictionary<string,Template>();
        private static readonly Queue<string> TemplateOrder =
            new Queue<string>();
        private sealed class Template
        {
            internal Vector3[] Source;
            internal Vector2[] UV;
            internal int[] Indices;
            internal float[] U;
            internal float[] V;
            internal Vertex[] Points;
            internal Vector3[] PieceDirections;
            internal float NativeWidth;
            internal float NativeRadius;
        }
        /// <summary>
        /// U is the remapped position along the slash from 0 to 1, which Draw clips against to
        /// reveal the slash.
        /// </summary>
        private struct Vertex
        {
            internal Vector3 Position;
            internal Vector2 UV;
            internal float U;
        }
        internal SliceGeometry(SliceShape shape,Mesh native)
        {
            _shape=shape;
            string key=Key(shape,native);
            Template cached;
            if (Templates.TryGetValue(key,out cached))
            {
                _source=cached.Source;
                _uv=cached.UV;
                _indices=cached.Indices;
                _u=cached.U;
                _v=cached.V;
                _nativeWidth=cached.NativeWidth;
                NativeRadius=cached.NativeRadius;
                _points=cached.Points;
                _pieceDirections=cached.PieceDirections;
                return;
            }
            // The mesh needs one UV per vertex; otherwise the constructor throws before anything
            // is cached.
            _source=native.vertices; _uv=native.uv; _indices=native.triangles;
            _u=new float[_source.Length]; _v=new float[_source.Length];
            if (_source.Length==0 || _uv.Length!=_source.Length) throw new InvalidOperationException("Native Slice mesh has no authored UVs.");
            // The highest vertex sets cy; each vertex's u is its angle and v its distance around
            // the point at y 0, z cy in the YZ plane.
            Vector3 central=_source[0]; foreach(Vector3 point in _source) if (point.y>central.y) central=point;
            float cy=central.z,mu=float.MaxValue,xu=float.MinValue,mv=float.MaxValue;NativeRadius=0;
            for(int i=0;i<_source.Length;i++)
            {
                Vector3 p=_source[i];float u=Mathf.Atan2(p.y,p.z-cy),v=new Vector2(p.y,p.z-cy).magnitude;
                _u[i]=u;_v[i]=v;mu=Mathf.Min(mu,u);xu=Mathf.Max(xu,u);mv=Mathf.Min(mv,v);NativeRadius=Mathf.Max(NativeRadius,v);
            }
            // The native width is the span of v and is kept above zero for the x scaling in Point;
            // afterwards u and v are rescaled to 0..1.
            _nativeWidth=Mathf.Max(1e-5f,NativeRadius-mv);
            for(int i=0;i<_u.Length;i++){_u[i]=Mathf.InverseLerp(mu,xu,_u[i]);_v[i]=Mathf.InverseLerp(mv,NativeRadius,_v[i]);}
            int pieces=shape.Style==2?shape.Fragments:1;
            _points=new Vertex[_source.Length*pieces];
            _pieceDirections=new Vector3[pieces];
            for(int piece=0;piece<pieces;piece++)
            {
                // Piece directions fan evenly and are centred: with 7 fragments over 130 degrees,
                // piece 0 points at about -55.7 degrees and piece 3 at 0.
                float angle=((piece+.5f)/pieces-.5f)*shape.Arc*Deg;
                _pieceDirections[piece]=pieces>1?new Vector3(0,Mathf.Sin(angle),Mathf.Cos(angle))*shape.Spread:Vector3.zero;
                for(int i=0;i<_source.Length;i++)_points[piece*_source.Length+i]=Point(i,piece,pieces,0);
            }
            Templates.Add(key,new Template{Source=_source,UV=_uv,Indices=_indices,
                U=_u,V=_v,Points=_points,PieceDirections=_pieceDirections,
                NativeWidth=_nativeWidth,NativeRadius=NativeRadius});
            // Once more than 48 templates exist, the oldest are evicted first.
            TemplateOrder.Enqueue(key);
            while(TemplateOrder.Count>48) Templates.Remove(TemplateOrder.Dequeue());
        }
        /// <summary>
        /// Covers the mesh instance and every shape field; floats use round-trip invariant
        /// formatting, so keys keep full precision in any culture.
        /// </summary>
        private static string Key(SliceShape s,Mesh native)
        {
            return native.GetInstanceID().ToString()+":"+s.Style.ToString()+":"+
                s.Fragments.ToString()+":"+s.Cutouts.ToString()+":"+
                s.Radius.ToString("R",CultureInfo.InvariantCulture)+":"+
                s.Width.ToString("R",CultureInfo.InvariantCulture)+":"+
                s.Arc.ToString("R",CultureInfo.InvariantCulture)+":"+
                s.Spread.ToString("R",CultureInfo.InvariantCulture)+":"+
                s.Turns.ToString("R",CultureInfo.InvariantCulture)+":"+
                s.Length.ToString("R",CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Estimate using 12 bytes per Vector3, 8 per Vector2, 4 per int or float and 24 per
        /// Vertex, with lists counted by capacity; shared template arrays are counted in full.
        /// </summary>
        internal long RetainedBytes {
            get {
                return _source.Length*12L+_uv.Length*8L+_indices.Length*4L+
                    (_u.Length+_v.Length)*4L+_points.Length*24L+
                    _pieceDirections.Length*12L+_vertices.Capacity*12L+
                    _texture.Capacity*8L+_triangles.Capacity*4L+_vertexPieces.Capacity*4L+
                    (_completeVertices==null?0:_completeVertices.Length*12L);
            }
        }
        /// <summary>
        /// Makes the next Draw rebuild rather than take the completed shortcut.
        /// </summary>
        internal void Rewind() { _complete=false; }
        /// <summary>
        /// Smoothstep on the clamped input: 0.25 gives 0.15625 and 0.5 gives 0.5.
        /// </summary>
        internal static float Smooth(float value)
        {
            value=Mathf.Clamp01(value);
            return value*value*(3-2*value);
        }
        private Vertex Point(int index,int piece,int pieces,float progress)
        {
            float u=_u[index],v=_v[index];
            // With several pieces, u fills the middle 80 percent of its piece's slot, leaving
            // gaps; for 7 pieces, piece 0 spans about 0.014 to 0.129.
            float u0=pieces>1?(piece+u*.8f+.1f)/pieces:u;
            float angle=(u0-.5f)*_shape.Arc*Deg;
            float radius=_shape.Radius-(1-v)*_shape.Width;
            // Notches sit where the cosine peaks, Cutouts plus one times along u0. The power of 12
            // narrows them and v cubed keeps them at the outer edge, cutting at most 0.4 of Width.
            if (_shape.Style==1&&_shape.Cutouts>0)
                radius-=_shape.Width*.4f*Mathf.Pow(Mathf.Max(0,Mathf.Cos(u0*(_shape.Cutouts+1)*PI*2)),12)*Mathf.Pow(v,3);
            // The spiral covers Turns full turns while its radius grows from 35 percent to full.
            if (_shape.Style==3){angle=(u0-.5f)*_shape.Turns*PI*2;radius*=.35f+u0*.65f;}
            // Arc styles subtract Radius from z, so the middle of the outer edge (u0 0.5, v 1)
            // lands at the origin.
            Vector3 point=_shape.Style==4?new Vector3(0,(v-.5f)*_shape.Width,u0*_shape.Length):
                new Vector3(0,Mathf.Sin(angle)*radius,Mathf.Cos(angle)*radius-_shape.Radius);
            point.x=_source[index].x*_shape.Width/_nativeWidth;
            if(pieces>1){float pieceAngle=((piece+.5f)/pieces-.5f)*_shape.Arc*Deg;point+=new Vector3(0,Mathf.Sin(pieceAngle),Mathf.Cos(pieceAngle))*_shape.Spread*Smooth(progress);}
            return new Vertex{Position=point,UV=_uv[index],U=u0};
        }
        /// <summary>
        /// Clip only calls this for edges whose ends lie on opposite sides of limit, so their U
        /// values differ.
        /// </summary>
        private static Vertex Interpolate(Vertex a,Vertex b,float limit)
        {
            float t=Mathf.Clamp01((limit-a.U)/(b.U-a.U));
            return new Vertex
            {
                Position=Vector3.LerpUnclamped(a.Position,b.Position,t),
                UV=Vector2.LerpUnclamped(a.UV,b.UV,t),
                U=limit
            };
        }
        /// <summary>
        /// Clips a triangle to its part with U at most limit, leaving nothing, a triangle or a
        /// quadrilateral. Kept corners become new, unshared vertices shifted by the piece offset,
        /// and a quadrilateral is fanned into two triangles.
        /// </summary>
        private void Clip(Vertex a,Vertex b,Vertex c,float limit,int piece,Vector3 shift)
        {
            int count=0;Vertex previous=c;
            for(int outer=0;outer<3;outer++)
            {
                Vertex vertex=outer==0?a:outer==1?b:c;
                bool inside=vertex.U<=limit,previousInside=previous.U<=limit;
                if(inside!=previousInside)_polygon[count++]=Interpolate(previous,vertex,limit);
                if(inside)_polygon[count++]=vertex;
                previous=vertex;
            }
            if(count<3)return;
            int first=_vertices.Count;
            for(int i=0;i<count;i++)
            {
                _vertices.Add(_polygon[i].Position + shift);
                _texture.Add(_polygon[i].UV);
                _vertexPieces.Add(piece);
            }
            for(int i=1;i<count-1;i++){_triangles.Add(first);_triangles.Add(first+i);_triangles.Add(first+i+1);}
        }
        /// <summary>
        /// reveal is the U cut-off, so 0.5 shows the half of the slash with U up to 0.5; progress
        /// spreads the shards through Smooth.
        /// </summary>
        internal void Draw(Mesh mesh,float reveal,float progress)
        {
            if(reveal<=0){mesh.Clear();_complete=false;return;}
            // Non-shard styles need no update. Shards move rigidly from their rest positions, so
            // triangles and normals stay valid and only vertices and bounds change.
            if(_complete&&reveal>=1)
            {
                if (_shape.Style!=2)return;
                float amount=Smooth(progress);
                for(int i=0;i<_vertices.Count;i++)
                    _vertices[i]=_completeVertices[i]+_pieceDirections[_vertexPieces[i]]*amount;
                mesh.SetVertices(_vertices);
                mesh.RecalculateBounds();
                return;
            }
            _complete=false;
            _vertices.Clear();_texture.Clear();_triangles.Clear();_vertexPieces.Clear();
            int pieces=_shape.Style==2?_shape.Fragments:1;
            for(int piece=0;piece<pieces;piece++)
            {
                int offset=piece*_source.Length;
                Vector3 shift=_pieceDirections[piece]*Smooth(progress);
                for(int s=0;s+2<_indices.Length;s+=3)
                    Clip(_points[offset+_indices[s]],_points[offset+_indices[s+1]],_points[offset+_indices[s+2]],reveal,piece,shift);
            }
            mesh.Clear();
            mesh.SetVertices(_vertices);mesh.SetUVs(0,_texture);mesh.SetTriangles(_triangles,0,false);
            mesh.RecalculateNormals();mesh.RecalculateBounds();
            // Subtracts the offset just applied so that the fast path can add a fresh offset for
            // any progress.
            if(reveal>=1){_complete=true;if(_shape.Style==2){_completeVertices=_vertices.ToArray();
                    for(int i=0;i<_completeVertices.Length;i++)
                    _completeVertices[i]-=_pieceDirections[_vertexPieces[i]]*Smooth(progress);}}
        }
    }

    // Shared option metadata and orientation math for Slice effects.
    internal static class SliceX
    {
        internal const string Original="Original Slice", Fan="Fan slash", Fragments="Shard slash", Spiral="Spiral slash", Straight="Straight slash";
        internal const string Auto="Original automatic orientation",Connected="Connected object rotation",Facing="My facing",Glow="Soft glow",Solid="Solid light";
        internal static readonly string[] Styles=new[]{Original,Fan,Fragments,Spiral,Straight};
        internal static readonly string[] Directions=new[]{Auto,Connected,Facing};
        internal static readonly string[] Blends=new[]{Glow,Solid};
        /// <summary>
        /// Shape reads positions 0 to 3, 12 to 14, 17 and 19, and their defaults here match its
        /// fallbacks.
        /// </summary>
        internal static readonly string[] Defaults={Original,"1.8","0.75","130","0.5","1","1","1","1","1",Auto,Glow,"7","0.65","1.25","Game time","0.25","0","No","4","12"};
        internal static int Style(string value)
        {
            // Any unrecognized name gives style 0, the same as Original.
            return value==Fan?1:value==Fragments?2:value==Spiral?3:value==Straight?4:0;
        }
        internal static float Number(string[] fields,int index,float fallback,float min,float max)
        {
            return Mathf.Clamp(EffectObjectX.Finite(X.Num(fields,index,fallback),fallback),min,max);
        }
        internal static SliceShape Shape(string[] fields)
        {
            // For arc styles Width is capped at 98 percent of Radius (1.764 for 1.8), which keeps
            // the inner edge off the centre; Straight caps it only at 100. Fragments and Cutouts
            // are rounded after clamping.
            float first = Number(fields,1,1.8f,.02f,100),fallbackWidth=first*.98f;
            int style=Style(X.Get(fields,0,Original));
            return new SliceShape{Style=style,Radius=first,Width=Number(fields,2,.75f,.002f,style==4?100:fallbackWidth),Arc=Number(fields,3,130,5,350),Fragments=Mathf.RoundToInt(Number(fields,12,7,2,24)),Spread=Number(fields,13,.65f,0,100),Turns=Number(fields,14,1.25f,.25f,6),Cutouts=Mathf.RoundToInt(Number(fields,17,0,0,10)),Length=Number(fields,19,4,.02f,1000)};
        }
        /// <summary>
        /// Auto points from the main rig to the source, with up perpendicular to the
        /// torso-to-source direction and the forward. Missing unit data falls back to the source's
        /// forward and position, and a missing rig falls back to the torso.
        /// </summary>
        internal static Quaternion Rotation(Landfall.TABS.Unit unit,Transform source,string mode)
        {
            if(mode==Connected)return source.rotation;
            Vector3 characterForward=unit!=null&&unit.data!=null&&unit.data.characterForwardObject!=null?unit.data.characterForwardObject.forward:source.forward;
            if(mode==Facing)return SafeLook(characterForward,Vector3.up);
            Vector3 torso=unit!=null&&unit.data!=null&&unit.data.torso!=null?unit.data.torso.position:source.position;
            Vector3 rig=unit!=null&&unit.data!=null&&unit.data.mainRig!=null?unit.data.mainRig.position:torso;
            return SafeLook(source.position-rig,Vector3.Cross((source.position-torso).normalized,characterForward));
        }
        /// <summary>
        /// A near-zero forward becomes world forward. A near-zero up, or one parallel to forward,
        /// becomes world up, or world right when forward is within about 11.5 degrees of vertical.
        /// </summary>
        private static Quaternion SafeLook(Vector3 forward,Vector3 up)
        {
            if(forward.sqrMagnitude<1e-5f)forward=Vector3.forward;
            if(up.sqrMagnitude<1e-5f||Vector3.Cross(forward,up).sqrMagnitude<1e-5f)
                up=Mathf.Abs(Vector3.Dot(forward.normalized,Vector3.up))<.98f?Vector3.up:Vector3.right;
            return Quaternion.LookRotation(forward,up);
        }
    }
}
