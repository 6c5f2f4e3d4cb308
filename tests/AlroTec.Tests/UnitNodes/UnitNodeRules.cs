/*
 * Calls unit node functions directly in this process, on hand-built units and hand-wired ports,
 * and checks the values and audio effects they produce. MakeUnit builds a unit with three weighted
 * bodies. WiredToSelf fakes a single link to a "This unit" node on a chosen port type, so a test
 * can show that a node reads only the port it is registered for. The Engine collection keeps these
 * tests from running alongside others that share global engine state such as Time.timeScale.
 */
using System.Collections.Generic;
using IDK;
using IDK.Node_Related_Scripts;
using IDK.NodeScripts;
using Landfall.TABS;
using UnityEngine;
using Xunit;
using ConnectionType = IDK.NodeBlueprint.ConnectionType;

namespace AlroTec.Tests.UnitNodes
{
    /// <summary>Value and audio rules of the unit nodes, run on the engine stand-in in this process.</summary>
    [Collection("Engine")]
    public class UnitNodeRules
    {
        /// <summary>A unit with a hip, torso and head body of the given masses.</summary>
        private static Unit MakeUnit(float hip, float torso, float head)
        {
            var root = new GameObject("Rules unit");
            // The unit and its DataHandler point at each other, which is the minimum the node
            // functions look up through.
            Unit unit = root.AddComponent<Unit>();
            DataHandler data = root.AddComponent<DataHandler>();
            unit.data = data; data.unit = unit;
            data.allRigs = root.AddComponent<RigidbodyHolder>();
            // Each part is a child object carrying a Rigidbody of the given mass. The hip is kept
            // as the Rigidbody, while the torso and head are kept only as transforms.
            Rigidbody Part(string name, float mass)
            {
                var go = new GameObject(name);
                go.transform.SetParent(root.transform, false);
                Rigidbody body = go.AddComponent<Rigidbody>();
                body.mass = mass;
                return body;
            }
            data.hip = Part("Hip", hip);
            data.torso = Part("Torso", torso).transform;
            data.head = Part("Head", head).transform;
            return unit;
        }

        /// <summary>The links of a node whose port is wired to a "This unit" node.</summary>
        private static List<Node.Connection> WiredToSelf(ConnectionType port)
        {
            // A saved node whose blueprint function is GetSelfNode. The tests expect a link to it
            // to stand for the unit passed to GetDynamicValue.
            SavedNode self = new GameObject("Self node").AddComponent<SavedNode>();
            self.blueprint = ScriptableObject.CreateInstance<NodeBlueprint>();
            self.blueprint.nodeFunction = typeof(GetSelfNode);
            return new List<Node.Connection> { new Node.Connection { connectionsType = port, savedNode = self } };
        }

        [Fact]
        public void J53_Unit_weight_sums_the_body_masses_and_ignores_bad_ones()
        {
            Unit unit = MakeUnit(15f, 20f, 5f);
            SavedNode node = new GameObject("Weight").AddComponent<SavedNode>();
            // Worked example: 15 + 20 + 5 gives the single value 40.
            Variable[] weight = new GetUnitWeightNode().GetDynamicValue(node, unit, WiredToSelf(ConnectionType.fromUnit), new string[0]).GetValues<Variable>();
            Assert.Single(weight);
            Assert.Equal(40f, weight[0].value);

            // -2 and NaN are skipped, so only the hip's 1.5 remains.
            Unit odd = MakeUnit(1.5f, -2f, float.NaN);
            Assert.Equal(1.5f, new GetUnitWeightNode().GetDynamicValue(node, odd, WiredToSelf(ConnectionType.fromUnit), new string[0]).GetValues<Variable>()[0].value);
            // Nothing on the fromUnit port: an empty pool, not the caster's weight.
            Assert.Empty(new GetUnitWeightNode().GetDynamicValue(node, unit, WiredToSelf(ConnectionType.Unit), new string[0]).GetValues<Variable>());
        }

        [Fact]
        public void J52_Unit_bodies_give_each_part_object_then_its_rigidbody()
        {
            Unit unit = MakeUnit(15f, 20f, 5f);
            SavedNode node = new GameObject("Bodies").AddComponent<SavedNode>();
            // Wired on the Unit port, which is the input this node reads.
            ValuePool pool = new GetOfficialUnitBodiesNode().GetDynamicValue(node, unit, WiredToSelf(ConnectionType.Unit), new string[0]);
            GameObject[] objects = pool.GetValues<GameObject>();
            Rigidbody[] bodies = pool.GetValues<Rigidbody>();
            // Order is hip, torso, head, and each Rigidbody at an index belongs to the GameObject
            // at the same index.
            Assert.Equal(new[] { "Hip", "Torso", "Head" }, System.Array.ConvertAll(objects, o => o.name));
            Assert.Equal(objects, System.Array.ConvertAll(bodies, b => b.gameObject));
            // The registered input is Unit: a unit on the Object port is not read.
            Assert.Empty(new GetOfficialUnitBodiesNode().GetDynamicValue(node, unit, WiredToSelf(ConnectionType.Object), new string[0]).GetValues<Rigidbody>());
        }

        [Fact]
        public void J44_Exempt_sound_pitch_is_compensated_once_and_restored()
        {
            var go = new GameObject("Exempt voice");
            AudioSource source = go.AddComponent<AudioSource>();
            source.clip = AudioClip.Create("hum", 44100, 1, 44100, false);
            source.loop = true;
            source.pitch = 1.2f;
            source.Play();
            // Begin is called after the source is playing with its base pitch of 1.2.
            go.AddComponent<AlroTec.TimeAudioExempt>().Begin(0f);
            try
            {
                Time.timeScale = 0.5f;
                // Five frames at scale 0.5 still give 1.2 / 0.5 = 2.4, not 1.2 x 2^5, so
                // compensation does not pile up frame after frame.
                for (int i = 0; i < 5; i++) Engine.Frame();
                Assert.Equal(2.4f, source.pitch, 3);
                Time.timeScale = 0.25f;
                // 1.2 / 0.25 = 4.8 comes from the base pitch; working from the current 2.4 would
                // give 9.6.
                Engine.Frame();
                Assert.Equal(4.8f, source.pitch, 3);
                Time.timeScale = 1f;
                // Back at scale 1, the original 1.2 is restored.
                Engine.Frame();
                Assert.Equal(1.2f, source.pitch, 3);
            }
            finally { Time.timeScale = 1f; Object.Destroy(go); }
        }
    }
}
