# exon_analysis.R: the gene + exon level (alternative splicing) analysis that TACAnalysis runs (AnalysisType.GeneExonExp).
# Arguments: those of gene_analysis.R, and map_file, event_file, [event_thresh], [EventPointer=False].
# The map file says which probesets (PSR, JUC) belong to which transcript cluster; the rows of the input blob that are
# neither are left out. Writes gene_* and probeset_* groups (see write_level in gene_analysis.R), with
# probeset_general/probeset_index (the row of the probeset's transcript cluster in gene_names, -1 when none) and
# per contrast splice_index; unless EventPointer=False, the events of the event file: event_general/event_type_names
# and per contrast event_type (index into the names, 0 = none), event_pval and event_id (row of the event in the event
# file, -1 = none), for the probesets of the event with the least p-value under event_thresh.
# Event file: tab-separated, a header line, then "event id<TAB>transcript cluster id<TAB>event type<TAB>path 1<TAB>path 2"
# where a path is PSR/JUC ids joined by '|'. An event's score in a sample is the mean of its path 1 probesets less the
# mean of its path 2 probesets (each less its gene's signal); its p-value is the contrast's test of that score.
suppressMessages({ library(limma); library(rhdf5) })
source(file.path(dirname(sub("^--file=", "", grep("^--file=", commandArgs(), value = TRUE))), "gene_analysis.R"))

trim_id <- function(id) sub("\\.[0-9]+$", "", id)

# the ids of the map file's rows (a transcript cluster row starts with TC; its probesets follow it)
read_map <- function(path) {
	ids <- vapply(strsplit(grep("^#", readLines(path), value = TRUE, invert = TRUE), "\t"), `[`, "", 1)
	ids[!is.na(ids) & ids != ""]
}

opt <- read_args()
inp <- read_inputs(opt)
blob <- read_blob(opt$input_blob)
mapIds <- read_map(opt$map_file)
isTC <- grepl("^TC", mapIds)
map <- setNames(mapIds[isTC][cumsum(isTC)], mapIds)[!isTC]
ids <- trim_id(rownames(blob$signals))
isGene <- ids %in% mapIds[isTC]
if (!is.null(opt$transcript_list)) isGene <- isGene & rownames(blob$signals) %in% readLines(opt$transcript_list)[-1]
genes <- select_rows(blob, isGene)
geneIndex <- match(map[ids], ids[isGene]) - 1L
exons <- select_rows(blob, !is.na(geneIndex))
geneIndex <- geneIndex[!is.na(geneIndex)]
if (nrow(genes$E) == 0 || nrow(exons$E) == 0) stop("no transcript clusters and probesets of the map file to analyse")
N <- exons$E - genes$E[geneIndex + 1, , drop = FALSE]

out <- new_h5(opt$output_file)
geneOut <- write_level(out, "gene_", "gene_names", genes$E, genes$D, inp)
exonOut <- write_level(out, "probeset_", "probeset_ids", exons$E, exons$D, inp, N)
h5write(as.integer(geneIndex), out, "probeset_general/probeset_index")

if (!identical(opt$EventPointer, "False")) {
	events <- read.delim(opt$event_file, colClasses = "character")
	thresh <- if (is.null(opt$event_thresh)) 0.1 else as.numeric(opt$event_thresh)
	typeNames <- c("None", unique(events[[3]]))
	exonIds <- trim_id(rownames(N))
	path_mean <- function(path) colMeans(N[exonIds %in% strsplit(path, "|", fixed = TRUE)[[1]], , drop = FALSE])
	scores <- t(mapply(function(p1, p2) path_mean(p1) - path_mean(p2), events[[4]], events[[5]]))
	rownames(scores) <- events[[1]]
	p <- fit_model(scores, inp)$tests(inp$cm)$p
	h5createGroup(out, "event_general")
	h5write(typeNames, out, "event_general/event_type_names")
	for (k in seq_len(ncol(inp$cm))) {
		type <- integer(nrow(N))
		pval <- rep(NaN, nrow(N))
		id <- rep(-1L, nrow(N))
		for (e in order(p[, k], decreasing = TRUE)) {
			if (is.na(p[e, k]) || p[e, k] >= thresh) next
			rows <- exonIds %in% strsplit(paste(events[e, 4], events[e, 5], sep = "|"), "|", fixed = TRUE)[[1]]
			type[rows] <- match(events[e, 3], typeNames) - 1L
			pval[rows] <- p[e, k]
			id[rows] <- e - 1L
		}
		group <- paste0("probeset_", colnames(inp$cm)[k], "/")
		h5write(type, out, paste0(group, "event_type"))
		h5write(pval, out, paste0(group, "event_pval"))
		h5write(id, out, paste0(group, "event_id"))
	}
}
H5close()
write_blob(opt$out_cache_file, geneOut, exonOut, genes$D, exons$D)
