# Solraro's offline translation sidecar, started by Ct2MarianTranslator as
#   python_embed/python.exe python_embed/Ct2MarianInference.py <modelDir>
# <modelDir> holds a Marian model converted for CTranslate2: model.bin (with config.json and the
# vocabularies beside it) and the SentencePiece models source.spm and target.spm.
#
# Protocol, UTF-8 on both pipes, one line in and exactly one line out:
# - startup: prints READY once the model is loaded (anything else, or nothing, is a failed start;
#   the cause goes to stderr, which the program logs);
# - a plain line: its translation on one line (an empty line when there is nothing to translate);
# - "__JSONBATCH__" + {"items":[{"id":N,"text":"..."}]}: answered with the same prefix and shape,
#   one item per id; an item that fails comes back with an empty text, which the program replaces
#   with the original;
# - a line holding unit markers (<|uN|>...<|u/N|> or [UNIT_N]...[/UNIT_N]): each unit is translated
#   on its own and the markers are kept. (The program itself sends the units one per line, so these
#   reach the script as plain lines.)
# - "EXIT": the script ends.
import io
import json
import os
import re
import sys
import traceback

BATCH_PREFIX = "__JSONBATCH__"
EXIT_COMMAND = "EXIT"
BEAM_SIZE = 2
MAX_DECODING_LENGTH = 256
UNIT_PATTERNS = (
    re.compile(r"(<\|u(\d+)\|>)(.*?)(<\|u/\2\|>)", re.S),
    re.compile(r"(\[UNIT_(\d+)\])(.*?)(\[/UNIT_\2\])", re.S),
)


def log(message):
    sys.stderr.write("[Ct2MarianInference] " + message + "\n")
    sys.stderr.flush()


def one_line(text):
    """An answer must never hold a line break: the program reads exactly one line per request."""
    return " ".join(text.replace("\r", " ").replace("\n", " ").split())


class MarianEngine:
    def __init__(self, model_dir):
        import ctranslate2
        import sentencepiece

        if not os.path.isfile(os.path.join(model_dir, "model.bin")):
            raise FileNotFoundError("model.bin not found in " + model_dir)
        source_spm = os.path.join(model_dir, "source.spm")
        target_spm = os.path.join(model_dir, "target.spm")
        if not os.path.isfile(target_spm):
            target_spm = source_spm  # a model with one shared vocabulary

        config = {}
        config_path = os.path.join(model_dir, "config.json")
        if os.path.isfile(config_path):
            with open(config_path, encoding="utf-8") as f:
                config = json.load(f)
        # Marian was trained with </s> closing every source sentence; CTranslate2 adds it only
        # when the converted model says so.
        self.eos = config.get("eos_token") or "</s>"
        self.append_eos = not config.get("add_source_eos", False)

        threads = max(1, min(4, os.cpu_count() or 1))
        try:
            self.translator = ctranslate2.Translator(
                model_dir, device="cpu", compute_type="int8", inter_threads=1, intra_threads=threads)
        except ValueError:
            # int8 is not supported on every CPU: keep the type the model was saved with.
            self.translator = ctranslate2.Translator(
                model_dir, device="cpu", compute_type="default", inter_threads=1, intra_threads=threads)
        self.source = sentencepiece.SentencePieceProcessor(model_file=source_spm)
        self.target = sentencepiece.SentencePieceProcessor(model_file=target_spm)

    def _encode(self, text):
        pieces = list(self.source.encode(text, out_type=str))
        if self.append_eos:
            pieces.append(self.eos)
        return pieces

    def _decode(self, pieces):
        return one_line(self.target.decode([p for p in pieces if p != self.eos]))

    def _run(self, texts):
        results = self.translator.translate_batch(
            [self._encode(t) for t in texts],
            beam_size=BEAM_SIZE,
            max_decoding_length=MAX_DECODING_LENGTH)
        return [self._decode(r.hypotheses[0]) if r.hypotheses else "" for r in results]

    def translate_many(self, texts):
        """One translation per text, in order; a blank or failing text gives ""."""
        texts = [one_line(t) for t in texts]
        out = [""] * len(texts)
        todo = [i for i, t in enumerate(texts) if t]
        if not todo:
            return out
        try:
            for i, translated in zip(todo, self._run([texts[i] for i in todo])):
                out[i] = translated
        except Exception:
            log("batch failed, retrying one by one:\n" + traceback.format_exc())
            for i in todo:
                try:
                    out[i] = self._run([texts[i]])[0]
                except Exception:
                    log("item failed:\n" + traceback.format_exc())
        return out


def answer_batch(engine, payload):
    try:
        items = json.loads(payload)["items"]
        ids = [item["id"] for item in items]
        texts = [item.get("text") or "" for item in items]
    except Exception:
        log("bad batch request:\n" + traceback.format_exc())
        ids, texts = [], []
    translated = engine.translate_many(texts)
    reply = {"items": [{"id": i, "text": t} for i, t in zip(ids, translated)]}
    return BATCH_PREFIX + json.dumps(reply, ensure_ascii=False)


def answer_units(engine, line):
    for pattern in UNIT_PATTERNS:
        units = list(pattern.finditer(line))
        if units:
            translated = engine.translate_many([m.group(3).strip() for m in units])
            parts, last = [], 0
            for m, t in zip(units, translated):
                parts.append(line[last:m.start()])
                parts.append(m.group(1) + (t or m.group(3).strip()) + m.group(4))
                last = m.end()
            parts.append(line[last:])
            return one_line("".join(parts))
    return None


def answer(engine, line):
    if line.startswith(BATCH_PREFIX):
        return answer_batch(engine, line[len(BATCH_PREFIX):])
    units = answer_units(engine, line)
    if units is not None:
        return units
    return engine.translate_many([line])[0]


def main(argv):
    # The program writes UTF-8 and ends lines with "\n" or "\r\n"; only "\n" ends a request, so a
    # stray "\r" cannot split one. Its writers each put a byte order mark before their first line
    # (Process.StandardInput, then Ct2MarianTranslator's own writer on the same pipe): any U+FEFF
    # that starts a line is dropped below.
    stdin = io.TextIOWrapper(sys.stdin.buffer, encoding="utf-8", errors="replace", newline="\n")
    stdout = io.TextIOWrapper(sys.stdout.buffer, encoding="utf-8", errors="replace",
                              newline="\n", line_buffering=True)
    # Anything a library prints goes to stderr, so it can never be read as an answer.
    sys.stdout = sys.stderr

    def send(line):
        stdout.write(line + "\n")
        stdout.flush()

    if len(argv) < 2:
        log("usage: Ct2MarianInference.py <modelDir>")
        send("ERROR missing model folder argument")
        return 2
    model_dir = argv[1]
    try:
        engine = MarianEngine(model_dir)
    except Exception as ex:
        log("model load failed for '" + model_dir + "':\n" + traceback.format_exc())
        send("ERROR " + one_line(str(ex)))
        return 1

    send("READY")
    while True:
        raw = stdin.readline()
        if raw == "":
            return 0  # the program closed the pipe
        line = raw.rstrip("\n").rstrip("\r").lstrip("\ufeff")
        if line == EXIT_COMMAND:
            return 0
        try:
            send(answer(engine, line))
        except Exception:
            log("request failed:\n" + traceback.format_exc())
            send(BATCH_PREFIX + '{"items":[]}' if line.startswith(BATCH_PREFIX) else "")


if __name__ == "__main__":
    sys.exit(main(sys.argv))
