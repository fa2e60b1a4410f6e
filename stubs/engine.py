#!/usr/bin/env python3
"""Stand-in for NorroDor's speech engine: the neural engine (Silero and XTTS voices) is not in
this repository. This one speaks through espeak-ng, with the same protocol, so that the program
runs. Standard library only.

EngineClient starts it as `NorroDorEngine.exe -u app/engine.py --port N` in the data folder; it
connects to 127.0.0.1:N and talks JSON lines. Commands: speak (a new one replaces the job being
spoken), stop, quit. Events: ready, job, audio (16-bit mono PCM, base64), done, error.
"""
import argparse
import base64
import io
import json
import re
import shutil
import socket
import subprocess
import threading
import wave

WORDS_PER_MINUTE = 175


def load_dictionary(path="dictionary.txt"):
    """Lines `word = how to say it`; whole words, case ignored; # comments; + stress marks dropped."""
    try:
        with open(path, encoding="utf-8-sig") as f:
            lines = f.read().splitlines()
    except OSError:
        return []
    rules = []
    for line in lines:
        line = line.strip()
        if line.startswith("#") or "=" not in line:
            continue
        word, say = (part.strip().replace("+", "") for part in line.split("=", 1))
        if word:
            rules.append((re.compile(r"(?<!\w)" + re.escape(word) + r"(?!\w)", re.IGNORECASE), say))
    return rules


def apply_dictionary(text, rules):
    for rx, say in rules:
        text = rx.sub(lambda _: say, text)
    return text


def sentences(text):
    return [s.strip() for s in re.split(r"(?<=[.!?…])\s+|\n+", text) if s.strip()]


def synthesize(text, speed):
    """(rate, PCM) of one segment: the ru voice where it has Cyrillic letters, else en."""
    voice = "ru" if re.search("[\u0400-\u04ff]", text) else "en"
    wpm = str(round(WORDS_PER_MINUTE * speed))
    wav = subprocess.run(["espeak-ng", "-v", voice, "-s", wpm, "-b", "1", "--stdin", "--stdout"],
                         input=text.encode("utf-8"), capture_output=True, check=True).stdout
    with wave.open(io.BytesIO(wav)) as w:
        return w.getframerate(), w.readframes(w.getnframes())


class Engine:
    def __init__(self, send):
        self.send = send
        self.cond = threading.Condition()
        self.next = None    # the speak command waiting to be spoken
        self.gen = 0        # raised by each speak and stop: the job being spoken ends

    def command(self, msg):
        if msg.get("cmd") not in ("speak", "stop"):
            return
        with self.cond:
            self.gen += 1
            self.next = msg if msg["cmd"] == "speak" else None
            self.cond.notify()

    def run(self):
        while True:
            with self.cond:
                while self.next is None:
                    self.cond.wait()
                msg, gen, self.next = self.next, self.gen, None
            try:
                self.speak(msg, lambda: self.gen == gen)
            except (OSError, subprocess.CalledProcessError, wave.Error) as e:
                self.send(ev="error", msg=str(e))

    def speak(self, msg, current):
        if shutil.which("espeak-ng") is None:
            self.send(ev="error", msg="espeak-ng is not installed")
            return
        job, speed = msg["job"], float(msg.get("speed") or 1)
        parts = sentences(apply_dictionary(msg.get("text", ""), load_dictionary()))
        for idx, part in enumerate(parts):
            rate, pcm = synthesize(part, speed)
            if not current():
                return
            if idx == 0:
                self.send(ev="job", job=job, count=len(parts), rate=rate)
            self.send(ev="audio", job=job, idx=idx, pcm=base64.b64encode(pcm).decode("ascii"))
        self.send(ev="done", job=job)


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--port", type=int, required=True)
    port = ap.parse_args().port
    sock = socket.create_connection(("127.0.0.1", port))
    out = sock.makefile("w", encoding="utf-8", newline="\n")
    lock = threading.Lock()

    def send(**event):
        with lock:
            out.write(json.dumps(event, ensure_ascii=False) + "\n")
            out.flush()

    engine = Engine(send)
    threading.Thread(target=engine.run, daemon=True).start()
    send(ev="ready", device="cpu")
    for line in sock.makefile("r", encoding="utf-8"):
        try:
            msg = json.loads(line)
        except ValueError:
            continue
        if msg.get("cmd") == "quit":
            break
        engine.command(msg)


if __name__ == "__main__":
    main()
