"""MetaImage (.mhd header + .raw data) reading and writing shared by the volume tool stand-ins."""
import os


def read(mhd_path):
    header = {}
    for line in open(mhd_path):
        if "=" in line:
            key, value = line.split("=", 1)
            header[key.strip()] = value.strip()
    raw_path = os.path.join(os.path.dirname(mhd_path), header["ElementDataFile"])
    return header, open(raw_path, "rb").read()


def write(mhd_path, header, data):
    with open(mhd_path, "w") as f:
        f.writelines("%s = %s\n" % item for item in header.items())
    with open(os.path.join(os.path.dirname(mhd_path), header["ElementDataFile"]), "wb") as f:
        f.write(data)


def dims(header):
    return [int(v) for v in header["DimSize"].split()]


def voxel_size(header):
    return 1 if header["ElementType"] == "MET_UCHAR" else 2
