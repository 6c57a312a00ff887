"""Landenor's photo render, run by the render engine in the background (StartPhotoRender):

    blender -b --factory-startup -P photo_render.py -- job.json

The job names the scene (.glb), the camera, the sun, the sky, the lamps, the studio lights, the
path-tracing settings and the PNG to write. Progress goes out as POLY:STEP, POLY:DEVICE and
POLY:DONE lines, which the editor reads beside the engine's own "Sample n/m" lines."""
import json
import math
import sys

import bpy
from mathutils import Matrix, Vector


def say(line):
    print("POLY:" + line, flush=True)


def place(obj, eye, target, up=(0, 0, 1)):
    """Puts obj at eye looking at target (its -Z axis), its Y axis toward up."""
    eye, f = Vector(eye), (Vector(target) - Vector(eye)).normalized()
    r = f.cross(Vector(up))
    if r.length < 1e-6:  # looking straight along up
        r = f.cross(Vector((0, 1, 0)))
    r.normalize()
    m = Matrix((r, r.cross(f).normalized(), -f)).transposed().to_4x4()
    m.translation = eye
    obj.matrix_world = m


def add(name, data, scene):
    obj = bpy.data.objects.new(name, data)
    scene.collection.objects.link(obj)
    return obj


def main():
    job = json.load(open(sys.argv[sys.argv.index("--") + 1], encoding="utf-8"))
    say("STEP loading the scene")
    bpy.ops.wm.read_factory_settings(use_empty=True)
    scene = bpy.context.scene
    bpy.ops.import_scene.gltf(filepath=job["glb"])

    c = job["camera"]
    cam = bpy.data.cameras.new("camera")
    cam.sensor_fit = "VERTICAL"
    if c["ortho"]:
        cam.type = "ORTHO"
        cam.ortho_scale = c["orthoWidth"]
    else:
        cam.angle_y = c["lens"]  # vertical field of view, radians
    cam.clip_start, cam.clip_end = c["near"], 20000
    if job["dof"]:
        cam.dof.use_dof = True
        cam.dof.focus_distance = (Vector(c["at"]) - Vector(c["from"])).length
        cam.dof.aperture_fstop = 2.8
    scene.camera = add("camera", cam, scene)
    place(scene.camera, c["from"], c["at"], c["up"])

    sun = job.get("sun")
    if sun:
        light = bpy.data.lights.new("sun", "SUN")
        light.energy = sun["intensity"] * job["sun_intensity"]
        light.color = sun["colour"]
        light.angle = math.radians(4 if job["soft"] else 0.5)
        # The sun shines down its -Z axis, so that axis looks away from it.
        place(add("sun", light, scene), (0, 0, 0), [-x for x in sun["dir"]])

    world = bpy.data.worlds.new("sky")
    world.use_nodes = True
    background = world.node_tree.nodes["Background"]
    background.inputs["Color"].default_value = list(job["ambient"]["colour"]) + [1]
    background.inputs["Strength"].default_value = job["ambient"]["intensity"]
    scene.world = world

    kinds = {"spot": "SPOT", "point": "POINT", "capsule": "POINT"}
    for i, lamp in enumerate(job["lights"]):
        light = bpy.data.lights.new("lamp_%d" % i, kinds.get(lamp["type"], "POINT"))
        light.energy = lamp["intensity"] * job["lamps"]
        light.color = lamp["colour"]
        light.shadow_soft_size = lamp["range"]
        if light.type == "SPOT":
            light.spot_size = math.radians(min(2 * lamp["cone"], 180))
            light.spot_blend = lamp["blend"]
        pos = Vector(lamp["pos"])
        place(add(light.name, light, scene), pos, pos + Vector(lamp["dir"]))
    for i, s in enumerate(job["studio"]):
        light = bpy.data.lights.new("studio_%d" % i, "AREA")
        light.energy = s["power"]
        light.size = s["size"]
        place(add(light.name, light, scene), s["pos"], s["target"])

    scene.render.engine = "CYCLES"
    cycles = scene.cycles
    cycles.samples = job["samples"]
    cycles.use_adaptive_sampling = True
    cycles.adaptive_threshold = job["noise"]
    cycles.max_bounces = job["bounces"]
    cycles.use_denoising = job["denoise"]
    say("DEVICE " + use_gpu(scene))
    scene.view_settings.exposure = job["exposure"]
    scene.render.film_transparent = job["transparent"]
    scene.render.resolution_x, scene.render.resolution_y = job["width"], job["height"]
    scene.render.resolution_percentage = 100
    scene.render.image_settings.file_format = "PNG"
    scene.render.image_settings.color_mode = "RGBA" if job["transparent"] else "RGB"
    scene.render.filepath = job["output"]

    say("STEP rendering")
    bpy.ops.render.render(write_still=True)
    say("DONE " + job["output"])


def use_gpu(scene):
    """Renders on a graphics card when the engine finds one; the device's name."""
    prefs = bpy.context.preferences.addons["cycles"].preferences
    for kind in ("OPTIX", "CUDA", "HIP", "METAL", "ONEAPI"):
        try:
            prefs.compute_device_type = kind
        except TypeError:
            continue
        prefs.get_devices()
        gpus = [d for d in prefs.devices if d.type == kind]
        if gpus:
            for d in gpus:
                d.use = True
            scene.cycles.device = "GPU"
            return gpus[0].name
    scene.cycles.device = "CPU"
    return "CPU"


main()
