// Stand-in of the node-graph ability editor mod's data model: node blueprints with their port
// types and fields, saved nodes and scenes, the JSON form of a saved ability, and the editor's
// per-node view objects.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using IDK.Node_Related_Scripts.connection_stuff;
using UnityEngine;

namespace IDK
{
    public class NodeBlueprint : ScriptableObject
    {
        public enum Type { SCRIPT, IfStatement, Dynamic, Trigger, trigger, ActionNode, Event, Function, Normal }

        /// <summary>
        /// Port types. A link stored on one node with type T ends on a node whose blueprint lists
        /// T ^ Special: each input-side name has an output-side partner with the Special bit.
        /// </summary>
        public enum ConnectionType
        {
            Special = 1 << 12,
            Do = 1, BeginNodeAssignable = 1 | Special,
            Input = 2, NextNode = 2 | Special,
            InputFlow = 3, OutputFlow = 3 | Special,
            Event = 4, Trigger = 4 | Special,
            trigger = 5, output = 5 | Special,
            before = 6, after = 6 | Special,
            Start = 7, End = 7 | Special,
            inputImmediate = 8, outputImmediate = 8 | Special,
            Object = 9, ObjectOutput = 9 | Special,
            ControlIn = 10, Execution = 10 | Special,
            Variable = 11, Variable2 = 11 | Special,
            OnSuccess = 12, Success = 12 | Special,
            OnFailure = 13, Failure = 13 | Special,
            OnPass = 14, Pass = 14 | Special,
            OnEveryFrameFinish = 15, EveryFrameFinish = 15 | Special,
            OnOutputTrigger = 16, OUTPUT_TRIGGER = 16 | Special,
            OnCastSucceeded = 17, toggleCastSucceededWithThis = 17 | Special,
            ReadOutput = 18, OUTPUT = 18 | Special,
            ReadOutputValue = 19, Output = 19 | Special,
            Any = 20, GiveAny = 20 | Special,
            Caster = 21, GiveCaster = 21 | Special,
            Connector = 22, GiveConnector = 22 | Special,
            Damage = 23, GiveDamage = 23 | Special,
            EmptySlotLeft = 24, GiveEmptySlotLeft = 24 | Special,
            EmptySlotRight = 25, GiveEmptySlotRight = 25 | Special,
            FIELD_BODY = 26, GiveFIELD_BODY = 26 | Special,
            Float = 27, GiveFloat = 27 | Special,
            FlowInput = 28, GiveFlowInput = 28 | Special,
            Function = 29, GiveFunction = 29 | Special,
            GameObject = 30, GiveGameObject = 30 | Special,
            GameObjectList = 31, GiveGameObjectList = 31 | Special,
            InputField = 32, GiveInputField = 32 | Special,
            InputGameObject = 33, GiveInputGameObject = 33 | Special,
            InputList = 34, GiveInputList = 34 | Special,
            InputUnit = 35, GiveInputUnit = 35 | Special,
            Join = 36, GiveJoin = 36 | Special,
            List = 37, GiveList = 37 | Special,
            Number = 38, GiveNumber = 38 | Special,
            ObjectValue = 39, GiveObjectValue = 39 | Special,
            ObjectVariable = 40, GiveObjectVariable = 40 | Special,
            ParentObject = 41, GiveParentObject = 41 | Special,
            Particle = 42, GiveParticle = 42 | Special,
            Program = 43, GiveProgram = 43 | Special,
            RESULT = 44, GiveRESULT = 44 | Special,
            ReturnedVariableNode = 45, GiveReturnedVariableNode = 45 | Special,
            Rigidbody = 46, GiveRigidbody = 46 | Special,
            Simple = 47, GiveSimple = 47 | Special,
            Source = 48, GiveSource = 48 | Special,
            Split = 49, GiveSplit = 49 | Special,
            String = 50, GiveString = 50 | Special,
            StringValue = 51, GiveStringValue = 51 | Special,
            Target = 52, GiveTarget = 52 | Special,
            TargetObjectInput = 53, GiveTargetObjectInput = 53 | Special,
            TargetUnitInput = 54, GiveTargetUnitInput = 54 | Special,
            Target_Second = 55, GiveTarget_Second = 55 | Special,
            Targeting = 56, GiveTargeting = 56 | Special,
            Timer = 57, GiveTimer = 57 | Special,
            Transform = 58, GiveTransform = 58 | Special,
            Unit = 59, GiveUnit = 59 | Special,
            Value = 60, GiveValue = 60 | Special,
            VariableNode = 61, GiveVariableNode = 61 | Special,
            Void = 62, GiveVoid = 62 | Special,
            both = 63, Giveboth = 63 | Special,
            bottom = 64, Givebottom = 64 | Special,
            customData = 65, GivecustomData = 65 | Special,
            data = 66, Givedata = 66 | Special,
            flow = 67, Giveflow = 67 | Special,
            fromGameobject = 68, GivefromGameobject = 68 | Special,
            fromUnit = 69, GivefromUnit = 69 | Special,
            fromVariable = 70, GivefromVariable = 70 | Special,
            inputSingular = 71, GiveinputSingular = 71 | Special,
            invoke = 72, Giveinvoke = 72 | Special,
            multiple = 73, Givemultiple = 73 | Special,
            multipleObject = 74, GivemultipleObject = 74 | Special,
            multipleValue = 75, GivemultipleValue = 75 | Special,
            normal = 76, Givenormal = 76 | Special,
            notConnectable = 77, GivenotConnectable = 77 | Special,
            override_Type = 78, Giveoverride_Type = 78 | Special,
            specialOne = 79, GivespecialOne = 79 | Special,
            target = 80, Givetarget = 80 | Special,
            targetingForce = 81, GivetargetingForce = 81 | Special,
            targetingForceAll = 82, GivetargetingForceAll = 82 | Special,
            value = 83, Givevalue = 83 | Special,
        }

        [Serializable]
        public struct Field
        {
            public enum FieldType { Num, Text, Input, Normal, Single, DropDown, Selector, String, Source, ModelPicker, Object, Unit, Ability, Effect, Projectile, Explosion, Weapon, Component, Sound, Particle }
            public string name;
            public bool isDropdown;
            public string[] dropDowns;
            public FieldType fieldType;
            public TMPro.TMP_InputField.ContentType contentType;
            public Field(string name, TMPro.TMP_InputField.ContentType contentType)
            {
                this.name = name; this.contentType = contentType; isDropdown = false; dropDowns = null; fieldType = FieldType.Num;
            }
        }

        public string key;
        public string Name;
        public string tab;
        public Type type;
        public Color color = Color.white;
        public List<ConnectionType> connections = new List<ConnectionType>();
        public List<Field> fields = new List<Field>();
        public bool LongField;
        public System.Type nodeFunction;

        /// <summary>Port types whose links carry the run of the graph into a node (the rest carry values).</summary>
        public static readonly HashSet<ConnectionType> ExecInputs = new HashSet<ConnectionType> { ConnectionType.Do, ConnectionType.Input, ConnectionType.InputFlow, ConnectionType.Event, ConnectionType.trigger, ConnectionType.before, ConnectionType.Start, ConnectionType.inputImmediate, ConnectionType.ControlIn, ConnectionType.OnSuccess, ConnectionType.OnFailure, ConnectionType.OnPass, ConnectionType.OnEveryFrameFinish, ConnectionType.OnOutputTrigger, ConnectionType.OnCastSucceeded, ConnectionType.flow, ConnectionType.Program, ConnectionType.Connector, ConnectionType.Simple, ConnectionType.bottom, ConnectionType.Void, ConnectionType.FlowInput, ConnectionType.Function, ConnectionType.invoke };
        public static bool IsExecInput(ConnectionType t) { return ExecInputs.Contains(t); }
        public static bool IsExecOutput(ConnectionType t) { return ExecInputs.Contains(t ^ ConnectionType.Special); }
        public static bool IsOutput(ConnectionType t) { return (t & ConnectionType.Special) != 0; }

        /// <summary>Builds the editor view of this blueprint (see Editor.cs).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Node Spawn()
        {
            return NodeViews.Build(this);
        }
    }
}
